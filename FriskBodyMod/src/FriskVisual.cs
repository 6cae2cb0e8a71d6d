/*
 * Replaces a player's visible body with a separate rigged model and keeps it posed on the player
 * every frame. Initialize must run first. It measures the native mesh, builds the rig from the
 * static bone tables and pairs each rig bone with a native bone through a joint. It then creates
 * the body, hand and first-person view skins and hides the original renderers. LateUpdate copies
 * the native pose, chooses the held item and places its proxy in the hand or on the body. It also
 * keeps belt bags carried in slots on the hip. Release undoes all of this once, whether it is
 * triggered by death, a suit change, a pose error, disabling or destruction.
 */
using BepInEx;
using GameNetcodeStuff;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace FriskBodyMod
{
    /// <summary>
    /// The large execution order makes LateUpdate run after scripts with a lower order, so the
    /// native skeleton has its final pose for the frame when it is copied.
    /// </summary>
    [DefaultExecutionOrder(20000)]
    public sealed class FriskVisual : MonoBehaviour
    {
        /// <summary>
        /// Bone indices shared by the parallel tables below and by the _rig, _native and _joints
        /// arrays.
        /// </summary>
        internal const int Pelvis = 0, Spine = 1, Head = 2, LArm = 3, LForearm = 4, LHand = 5,
            RArm = 6, RForearm = 7, RHand = 8, LThigh = 9, LShin = 10, LFoot = 11,
            RThigh = 12, RShin = 13, RFoot = 14, Neck = 15, LShoulder = 16, RShoulder = 17;
        /// <summary>
        /// Absolute rest positions in asset units, indexed by bone. Initialize turns each one into
        /// a parent-relative offset by subtracting the parent's rest position. For example, LArm
        /// (-.183, -.048, -.032) minus LShoulder (-.09, -.055, -.02) gives the local offset (-.093,
        /// .007, -.012).
        /// </summary>
        internal static readonly Vector3[] Rest = {
            new Vector3(0, -.52f, 0), new Vector3(0, -.25f, 0), new Vector3(0, .11f, 0),
            new Vector3(-.183f, -.048f, -.032f), new Vector3(-.279f, -.238f, -.028f), new Vector3(-.309f, -.441f, -.021f),
            new Vector3(.183f, -.048f, -.032f), new Vector3(.279f, -.238f, -.028f), new Vector3(.309f, -.441f, -.021f),
            new Vector3(-.160f, -.540f, 0), new Vector3(-.160f, -.740f, 0), new Vector3(-.160f, -.880f, 0),
            new Vector3(.160f, -.540f, 0), new Vector3(.160f, -.740f, 0), new Vector3(.160f, -.880f, 0),
            new Vector3(0, .025f, 0), new Vector3(-.09f, -.055f, -.02f), new Vector3(.09f, -.055f, -.02f)};
        /// <summary>
        /// Parent bone for each index; -1 marks the pelvis, which hangs directly under the root.
        /// Neck and both shoulders hang off Spine, and Head hangs off Neck, so a parent can have a
        /// higher index than its child.
        /// </summary>
        internal static readonly int[] Parents = {-1, Pelvis, Neck, LShoulder, LArm, LForearm, RShoulder, RArm, RForearm, Pelvis, LThigh,
            LShin, Pelvis, RThigh, RShin, Spine, Spine, Spine};
        /// <summary>
        /// Every parent appears before its children, so when joints are applied in this order each
        /// one sees its parent's final rotation.
        /// </summary>
        internal static readonly int[] Order = {Pelvis, Spine, Neck, Head, LShoulder, LArm, LForearm, LHand, RShoulder, RArm, RForearm,
            RHand, LThigh, LShin, LFoot, RThigh, RShin, RFoot};
        /// <summary>
        /// Bone whose position sets each bone's axis. Tip bones (head, hands, feet) have -1 and get
        /// fixed axes in Initialize.
        /// </summary>
        internal static readonly int[] Ends = {Spine, Neck, -1, LForearm, LHand, -1, RForearm, RHand, -1, LShin, LFoot, -1,
            RShin, RFoot, -1, Head, LArm, RArm};
        /// <summary>
        /// Candidate native bone names tried for each index. The first name also names the rig
        /// GameObject.
        /// </summary>
        internal static readonly string[][] Names = {new[]{"spine","hips"}, new[]{"spine.002","spine.001","chest"}, new[]{"spine.004","head"},
            new[]{"arm.L_upper","upperarm.L","LeftUpperArm"}, new[]{"arm.L_lower","forearm.L","LeftLowerArm"}, new[]{"hand.L","LeftHand"},
            new[]{"arm.R_upper","upperarm.R","RightUpperArm"}, new[]{"arm.R_lower","forearm.R","RightLowerArm"}, new[]{"hand.R","RightHand"},
            new[]{"thigh.L","LeftUpperLeg"}, new[]{"shin.L","LeftLowerLeg"}, new[]{"foot.L","LeftFoot"}, new[]{"thigh.R","RightUpperLeg"},
            new[]{"shin.R","RightLowerLeg"}, new[]{"foot.R","RightFoot"}, new[]{"spine.003","neck"}, new[]{"shoulder.L","LeftShoulder"}, new[]{"shoulder.R","RightShoulder"}};

        PlayerControllerB _player; GameObject _root; SkinnedMeshRenderer _source;
        SkinnedMeshRenderer _handSource;
        Transform _sourceUpperRight, _sourceForeRight;
        Transform[] _rig, _native; FriskJoint[] _joints; FriskJoint _leftGrip, _rightGrip;
        /// <summary>
        /// _scale converts asset units into player-local units, _floor is the lowest bind-pose
        /// height of the native mesh, and _hipScale converts native pelvis displacement into root
        /// displacement.
        /// </summary>
        Quaternion _basis; Vector3 _nativePelvisRest; float _heightRatio, _scale, _floor, _hipScale, _itemScale, _viewScale, _viewForward, _bodyCenterX;
        /// <summary>
        /// _originalForce holds each original renderer's forceRenderingOff value from before
        /// hiding, so Release can put it back.
        /// </summary>
        Renderer[] _original; bool[] _originalForce; bool _armsForce, _isLocal, _thirdPerson, _ready, _released;
        /// <summary>
        /// _emoteCameraRetry is the unscaled time before which no new third-person request is sent.
        /// </summary>
        bool _emoting; float _emoteCameraRetry;
        FriskNativeSkin _view, _left, _right; FriskItemProxy _item; FriskNameplate _nameplate;
        /// <summary>
        /// _failedItem stops proxy creation from being retried every frame for an item that already
        /// failed. _reportedReachLimit makes the reach warning appear once per held item.
        /// </summary>
        GrabbableObject _failedItem; bool _reportedReachLimit;
        /// <summary>
        /// Belt bags carried in slots, each mapped to its hip proxy. A null proxy records a failed
        /// creation so it is not retried.
        /// </summary>
        readonly Dictionary<GrabbableObject, FriskItemProxy> _wornBags = new Dictionary<GrabbableObject, FriskItemProxy>();
        /// <summary>
        /// Scratch collections that UpdateWornBags clears and refills every frame.
        /// </summary>
        readonly HashSet<GrabbableObject> _bagSlots = new HashSet<GrabbableObject>();
        readonly List<GrabbableObject> _removedBags = new List<GrabbableObject>();
        /// <summary>
        /// Meshes and materials created for this rig, destroyed in Release.
        /// </summary>
        readonly List<Renderer> _body = new List<Renderer>(); readonly List<Mesh> _ownedMeshes = new List<Mesh>(); readonly List<Material> _ownedMaterials = new List<Material>();
        /// <summary>
        /// Suit id at initialization. Any change makes LateUpdate tear the visual down.
        /// </summary>
        int _suit;

        /// <summary>
        /// Builds a lowercase match key from the type name, item name and object name joined by
        /// spaces, and returns an empty key for null. The category checks below match substrings
        /// anywhere in this key.
        /// </summary>
        static string ItemKey(GrabbableObject item)
        {
            if (item == null) return string.Empty;
            string type = item.GetType().Name ?? string.Empty;
            string name = item.itemProperties != null ? item.itemProperties.itemName : string.Empty;
            string gameName = item.name ?? string.Empty;
            return (type + " " + name + " " + gameName).ToLowerInvariant();
        }

        static bool KeyHas(string key, params string[] tokens)
        {
            // Empty tokens are skipped. Because matching is by substring, a type named BeltBagItem
            // gives a key containing "bag", which also satisfies the backpack check.
            foreach (string token in tokens) if (!string.IsNullOrEmpty(token) && key.Contains(token)) return true;
            return false;
        }

        static bool IsShovelItem(string key)
        {
            return KeyHas(key, "shovel", "삽");
        }

        static bool IsJetpackItem(string key)
        {
            return KeyHas(key, "jetpack", "제트팩");
        }

        static bool IsRadarBoosterItem(string key)
        {
            return KeyHas(key, "radar booster", "radarbooster", "레이더");
        }

        static bool IsBoomboxItem(string key)
        {
            return KeyHas(key, "boombox", "boom box", "붐박스");
        }

        static bool IsBackpackLikeItem(string key)
        {
            return KeyHas(key, "backpack", "back pack", "bag", "satchel", "rucksack", "가방");
        }

        static bool IsBeltLikeItem(string key)
        {
            return KeyHas(key, "belt", "toolbelt", "utility belt", "waistpack", "waist pack", "fanny", "허리띠", "벨트");
        }

        /// <summary>
        /// The type test comes first. A null item fails both tests and returns false.
        /// </summary>
        internal static bool IsBeltBag(GrabbableObject item)
        {
            if (item is BeltBagItem) return true;
            return item != null && IsBeltLikeItem(ItemKey(item));
        }

        static bool IsBackMountedItem(string key)
        {
            return IsJetpackItem(key) || IsBackpackLikeItem(key);
        }

        /// <summary>
        /// Shovels, boomboxes, back-mounted items, radar boosters and belts never get a support
        /// arm, even when flagged two-handed. Any other item needs one only when its properties
        /// mark it two-handed.
        /// </summary>
        static bool NeedsSupportArm(GrabbableObject item, string key)
        {
            if (item == null || IsShovelItem(key) || IsBoomboxItem(key) || IsBackMountedItem(key) || IsRadarBoosterItem(key) || IsBeltLikeItem(key)) return false;
            return item.itemProperties != null && item.itemProperties.twoHanded;
        }

        public void Initialize(PlayerControllerB player, FriskAsset asset, float ratio, float itemScale,
            float viewScale, float viewForward, float bodyCenterX)
        {
            // The suit id is captured here so LateUpdate can detect a suit change.
            _player = player; _source = player.thisPlayerModel; _suit = player.currentSuitID; _nameplate = new FriskNameplate(player);
            // Throws before the rig or any renderer is created.
            if (_source == null || _source.sharedMesh == null) throw new InvalidOperationException("Native body mesh is not ready.");
            // The visual counts as local only when this player is the network manager's local
            // player controller.
            _isLocal = GameNetworkManager.Instance != null && GameNetworkManager.Instance.localPlayerController == player;
            _heightRatio = ratio; _itemScale = itemScale; _viewScale = viewScale; _viewForward = viewForward; _bodyCenterX = bodyCenterX;
            // _basis relates the native skeleton's frame to the player. ApplyPose uses it to build
            // the joint offset rotation.
            _basis = FriskBones.Basis(_source, player.transform);
            // Example: a native height of 2, ratio .9 and asset height 1.8 give _scale = 2 * .9 /
            // 1.8 = 1.
            float height, floor; MeasureBindEnvelope(_source, out height, out floor); _scale = height * ratio / asset.Height; _floor = floor;
            // Scaling the root uniformly lets the rig use raw asset units in all local positions.
            _root = new GameObject("Frisk_ContinuousRig"); _root.transform.SetParent(player.transform, false); _root.transform.localScale = Vector3.one * _scale;
            _rig = new Transform[Rest.Length]; _native = new Transform[Rest.Length];
            // Native lookups that find no bone leave null entries, which are counted in the ready
            // log.
            for (int i = 0; i < Rest.Length; i++) { _rig[i] = new GameObject("FriskBone_" + Names[i][0]).transform; _native[i] = FriskBones.Find(_source.bones, Names[i]); }
            // Parenting needs a second pass, because a parent such as Neck (15) is created after
            // its child Head (2).
            for (int i = 0; i < Rest.Length; i++) { _rig[i].SetParent(Parents[i] < 0 ? _root.transform : _rig[Parents[i]], false); _rig[i].localPosition = Rest[i] - (Parents[i] < 0 ? Vector3.zero : Rest[Parents[i]]); _rig[i].localRotation = Quaternion.identity; }
            Matrix4x4 pelvisBind;
            // Native pelvis rest position in player space, taken from the bind pose when one
            // exists and otherwise from the renderer's bounds center.
            _nativePelvisRest = FriskBones.Bind(_source, _native[Pelvis], out pelvisBind)
                ? player.transform.InverseTransformPoint(_source.transform.TransformPoint(pelvisBind.MultiplyPoint3x4(Vector3.zero))) : player.transform.InverseTransformPoint(_source.bounds.center);
            // Ratio of the rig pelvis height above the asset sole to the native pelvis height
            // above the floor. The denominator is held at .1 or more so a low pelvis cannot blow
            // up the ratio.
            _hipScale = (Rest[Pelvis].y - FriskAsset.SourceMinY) * _scale / Mathf.Max(.1f, _nativePelvisRest.y - _floor);
            _joints = new FriskJoint[Rest.Length];
            for (int i = 0; i < Rest.Length; i++)
            {
                // The axis points at the end bone. Palms use a short, mostly downward vector
                // mirrored in x per side, feet use forward and the head uses up. Feet swing toward
                // the native toe bone instead of an end bone.
                bool palm = i == RHand || i == LHand;
                Vector3 axis = Ends[i] >= 0 ? Rest[Ends[i]] - Rest[i]
                    : palm ? new Vector3(i == LHand ? .006f : -.006f, -.135f, .008f) : i == LFoot || i == RFoot ? Vector3.forward : Vector3.up;
                Transform swing = Ends[i] >= 0 ? _native[Ends[i]] : null;
                if (i == LFoot) swing = FriskBones.Find(_source.bones, "toe.L", "toes.L");
                if (i == RFoot) swing = FriskBones.Find(_source.bones, "toe.R", "toes.R");
                _joints[i] = new FriskJoint(_source, _native[i], swing, _rig[i], axis, _basis, palm);
            }
            // Materials pass through Own so Release destroys them.
            Material skin = Own(FriskSkinning.Solid(asset.Material, "Frisk_Skin", new Color32(249, 208, 105, 255)));
            Material blue = Own(FriskSkinning.Solid(asset.Material, "Frisk_SweaterBlue", new Color32(112, 186, 226, 255)));
            Material stripes = Own(FriskSkinning.Solid(asset.Material, "Frisk_SweaterStripes", new Color32(216, 133, 184, 255)));
            int worldLayer = WorldLayer();
            // For the local player, hands follow the first-person arms model when it exists;
            // otherwise they follow the body.
            _handSource = _isLocal && player.thisPlayerModelArms != null ? player.thisPlayerModelArms : _source;
            Transform taggedLeft = FriskBones.Find(_handSource.bones, Names[LHand]), taggedRight = FriskBones.Find(_handSource.bones, Names[RHand]);
            // If the arms model lacks either hand bone, both hands fall back to the body mesh, so
            // the two grips always read from the same source.
            if (taggedLeft == null || taggedRight == null) { _handSource = _source; taggedLeft = _native[LHand]; taggedRight = _native[RHand]; }
            _sourceUpperRight = FriskBones.Find(_handSource.bones, Names[RArm]);
            _sourceForeRight = FriskBones.Find(_handSource.bones, Names[RForearm]);
            Quaternion handBasis = FriskBones.Basis(_handSource, player.transform);
            _leftGrip = new FriskJoint(_handSource, taggedLeft, null, _rig[LHand], new Vector3(.006f, -.135f, .008f), handBasis, true);
            _rightGrip = new FriskJoint(_handSource, taggedRight, null, _rig[RHand], new Vector3(-.006f, -.135f, .008f), handBasis, true);
            // Hands count as articulated only when both hand skins were created. A lone half is
            // disposed so the hands are both present or both absent.
            if (taggedLeft != null && taggedRight != null)
            {
                _left = FriskNativeSkin.Create(_handSource, _root.transform, taggedLeft, skin, blue, stripes, worldLayer);
                _right = FriskNativeSkin.Create(_handSource, _root.transform, taggedRight, skin, blue, stripes, worldLayer);
            }
            bool articulated = _left != null && _right != null;
            if (!articulated)
            {
                if (_left != null) _left.Dispose(); if (_right != null) _right.Dispose();
                _left = _right = null;
            }
            _body.AddRange(FriskSkinning.BuildBody(asset, _root.transform, _rig, worldLayer, _ownedMeshes));
            // The articulated flag tells the arm attachment whether separate hand skins exist.
            _body.Add(asset.Arms.Attach(_root.transform, _rig, worldLayer, articulated));
            // The view skin exists only for the local player with an arms model. The arms' own
            // forceRenderingOff is saved for Release.
            if (_isLocal && player.thisPlayerModelArms != null)
            {
                _armsForce = player.thisPlayerModelArms.forceRenderingOff;
                _view = FriskNativeSkin.Create(player.thisPlayerModelArms, _root.transform, null, skin, blue, stripes, ViewLayer());
            }
            // The force flags are saved before HideOriginals overwrites them.
            _original = new Renderer[] { player.thisPlayerModel, player.thisPlayerModelLOD1, player.thisPlayerModelLOD2 };
            _originalForce = new bool[_original.Length];
            for (int i = 0; i < _original.Length; i++) if (_original[i] != null) _originalForce[i] = _original[i].forceRenderingOff;
            // The rig is posed and the originals hidden at once, so the first visible frame
            // already shows the posed replacement.
            _ready = true; ApplyPose(); HideOriginals();
            int unmapped = 0;
            foreach (Transform t in _native) if (t == null) unmapped++;
            FriskPlugin.Log.LogInfo("FRISK_38 rig ready: articulatedHands=" + articulated + ", viewArms=" + (_view != null) + ", unmappedBodyBones=" + unmapped + ", heightRatio=" + ratio.ToString("F3") + ", worldLayer=" + worldLayer + ", viewLayer=" + ViewLayer());
        }

        Material Own(Material material) { _ownedMaterials.Add(material); return material; }

        /// <summary>
        /// Converts the eight corners of the mesh bind bounds into player-local space and uses
        /// their y range. A height outside .5 to 4, or NaN, falls back to height 2 with floor 0.
        /// _player must already be set.
        /// </summary>
        void MeasureBindEnvelope(SkinnedMeshRenderer source, out float height, out float floor)
        {
            Bounds bounds = source.sharedMesh.bounds; float min = float.MaxValue, max = float.MinValue;
            for (int sx = -1; sx <= 1; sx += 2) for (int sy = -1; sy <= 1; sy += 2) for (int sz = -1; sz <= 1; sz += 2)
            {
                Vector3 corner = bounds.center + Vector3.Scale(bounds.extents, new Vector3(sx, sy, sz));
                float y = _player.transform.InverseTransformPoint(source.transform.TransformPoint(corner)).y;
                min = Mathf.Min(min, y); max = Mathf.Max(max, y);
            }
            height = max - min; floor = min;
            if (height < .5f || height > 4f || float.IsNaN(height)) { height = 2f; floor = 0f; }
        }
        /// <summary>
        /// The local player in third person uses layer 1. Otherwise the native body's layer is
        /// used, or 23 when there is no source.
        /// </summary>
        int WorldLayer() { return _isLocal && _thirdPerson ? 1 : (_source != null ? _source.gameObject.layer : 23); }
        int ViewLayer() { return _player.thisPlayerModelArms != null ? _player.thisPlayerModelArms.gameObject.layer : 5; }
        /// <summary>
        /// Maps the view skin from the eye to a point _viewForward ahead at _viewScale. Without a
        /// view skin, the map has no offset and a scale of 1.
        /// </summary>
        FriskMap ViewMap()
        {
            Transform eye = _player.gameplayCamera != null ? _player.gameplayCamera.transform : _player.transform;
            return new FriskMap { From = eye.position, To = eye.position + eye.forward * (_view == null ? 0f : _viewForward), Turn = Quaternion.identity, Scale = _view == null ? 1f : _viewScale };
        }

        void LateUpdate()
        {
            // Does nothing before Initialize finishes or after Release.
            if (!_ready || _released) return;
            // Destroy(this) leads to OnDestroy calling Release again, which the _released guard
            // turns into a no-op.
            if (_player == null || !_player.isPlayerControlled || _player.isPlayerDead || _player.currentSuitID != _suit) { Release(); Destroy(this); return; }
            try {
                if (_nameplate != null) _nameplate.Hide();
                object map = FriskEmoteBridge.MapperFor(_player.gameObject);
                _emoting = FriskEmoteBridge.HasActiveClip(map);
                // While emoting, third person is requested at most once per second of unscaled
                // time until it takes effect.
                if (_isLocal && _emoting && !FriskEmoteBridge.IsThirdPerson(map) && Time.unscaledTime >= _emoteCameraRetry)
                {
                    FriskEmoteBridge.RequestThirdPerson(map);
                    _emoteCameraRetry = Time.unscaledTime + 1f;
                }
                _thirdPerson = _isLocal && FriskEmoteBridge.IsThirdPerson(map);
                // The crosshair is hidden whenever the player is not looking through their own
                // eyes.
                if (_isLocal) FriskCrosshairHider.Apply(!FriskCrosshairHider.LookingThroughOwnEyes(_player, _thirdPerson));
                // The pose is applied before any item placement, because the placement below reads
                // rig bone positions.
                ApplyPose();
                GrabbableObject held = _player.currentlyHeldObjectServer;
                // The item-only slot counts as held only while its item is not pocketed.
                if (held == null && _player.currentItemSlot == 50 && _player.ItemOnlySlot != null && !_player.ItemOnlySlot.isPocketed) held = _player.ItemOnlySlot;
                // Pocketed items and items held by another player are treated as not held.
                if (held != null && (held.isPocketed || (held.playerHeldBy != null && held.playerHeldBy != _player))) held = null;
                FriskItemProxy releasedBag;
                // A worn bag that is now held loses its hip proxy, so it shows only in the hand.
                if (held != null && _wornBags.TryGetValue(held, out releasedBag))
                {
                    if (releasedBag != null) releasedBag.Dispose();
                    _wornBags.Remove(held);
                }
                // Changing the held item discards the old proxy and resets the reach warning.
                if (_item != null && _item.Item != held) { _item.Dispose(); _item = null; _reportedReachLimit = false; }
                if (held != _failedItem) _failedItem = null;
                // Proxy creation is skipped for an item that already failed, and it needs a right
                // grip source.
                if (held != null && _item == null && held != _failedItem && _rightGrip.Source != null)
                {
                    try { _item = FriskItemProxy.Create(held, _root.transform, _isLocal ? _player.gameplayCamera : null); }
                    catch (Exception itemFailure) { FriskPlugin.Log.LogWarning("Frisk item visual unavailable for " + held.name + "; original item retained: " + itemFailure.Message); }
                    if (_item == null) _failedItem = held;
                }
                // The item scale factor applies only while something is held.
                float scale = _heightRatio * (held != null ? _itemScale : 1f);
                string heldKey = ItemKey(held);
                // The !belt test matters because belt bag keys also contain "bag".
                bool shovel = IsShovelItem(heldKey), jetpack = IsJetpackItem(heldKey), boombox = IsBoomboxItem(heldKey), belt = IsBeltBag(held), backpack = !belt && IsBackpackLikeItem(heldKey);
                // Without a right grip source, the map stays at the player position with no
                // rotation.
                FriskMap right = _rightGrip.Source != null ? _rightGrip.MapTo(_rig[RHand], scale) : new FriskMap { From = _player.transform.position, To = _player.transform.position, Turn = Quaternion.identity, Scale = scale };
                // Shovels and belts use the dedicated grip pose, which also solves both arms.
                if ((shovel || belt) && _item != null && _rightGrip.Source != null) right = PoseShopGrip(scale);
                if (held != null && _item != null && _leftGrip.Source != null && NeedsSupportArm(held, heldKey))
                {
                    // The native left-to-right hand offset, rotated and scaled into rig space.
                    Vector3 handOffset = right.Turn * (_leftGrip.Source.position - _rightGrip.Source.position) * right.Scale;
                    float rightMin, rightMax, leftMin, leftMax;
                    ArmLimits(RArm, RForearm, RHand, out rightMin, out rightMax);
                    ArmLimits(LArm, LForearm, LHand, out leftMin, out leftMax);
                    Vector3 sharedAnchor;
                    // Moves the right-hand target to a point both arms can reach. On failure the
                    // primary grip stays and only the left arm falls short.
                    if (FriskReachMath.SharedAnchor(right.To, _rig[RArm].position, rightMin, rightMax,
                        _rig[LArm].position - handOffset, leftMin, leftMax, out sharedAnchor))
                    {
                        // SolveArm rotates the upper arm and forearm, which carries the hand
                        // along. The hand's rotation is saved first and restored afterwards.
                        Quaternion primaryHand = _rig[RHand].rotation;
                        SolveArm(RArm, RForearm, RHand, sharedAnchor);
                        _rig[RHand].rotation = primaryHand;
                        right.To = _rig[RHand].position;
                    }
                    else if (!_reportedReachLimit)
                    {
                        _reportedReachLimit = true;
                        FriskPlugin.Log.LogWarning("Two-hand grip exceeds this rig's reach for " + held.name +
                            "; preserving item scale and primary grip, limiting the support arm.");
                    }
                    // The left arm is always aimed at the offset point. If it is out of reach, the
                    // solver leaves the arm as it was.
                    SolveArm(LArm, LForearm, LHand, right.To + handOffset);
                    _rig[LHand].rotation = right.Turn * _leftGrip.SourceFrame() * Quaternion.Inverse(_leftGrip.RestFrame);
                }
                FriskMap item = right;
                Vector3 center;
                // Body-mounted items move from their world center to a fixed point on the rig. All
                // offsets are in asset units multiplied by _scale.
                if (_item != null && (jetpack || backpack || boombox || belt) && _item.TryGetWorldCenter(out center))
                {
                    item.From = center;
                    // Uses the root's yaw relative to the player, so the item turns with the
                    // camera-facing body.
                    item.Turn = _root.transform.rotation * Quaternion.Inverse(_player.transform.rotation);
                    // The belt sits midway between the hands, slightly forward, and keeps the hand
                    // rotation.
                    if (belt) { item.Turn = right.Turn; item.To = (_rig[LHand].position + _rig[RHand].position) * .5f + _root.transform.forward * (.025f * _scale); }
                    else if (jetpack) item.To = _rig[Spine].position - _root.transform.forward * (.13f * _scale) - _root.transform.up * (.015f * _scale);
                    else if (backpack) item.To = _rig[Spine].position - _root.transform.forward * (.095f * _scale) - _root.transform.up * (.13f * _scale);
                    else item.To = _rig[RShoulder].position + _root.transform.right * (.08f * _scale) + _root.transform.up * (.055f * _scale);
                }
                int worldLayer = WorldLayer(), viewLayer = ViewLayer();
                // In first person the local body only casts shadows, so it stays out of the
                // camera's view.
                ShadowCastingMode shadowMode = _isLocal && !_thirdPerson ? ShadowCastingMode.ShadowsOnly : ShadowCastingMode.On;
                foreach (Renderer r in _body) if (r != null) { r.gameObject.layer = worldLayer; r.shadowCastingMode = shadowMode; }
                if (_right != null) _right.Follow(right, worldLayer, true, true); if (_left != null && _leftGrip.Source != null) _left.Follow(_leftGrip.MapTo(_rig[LHand], scale), worldLayer, true, true);
                if (_right != null && _right.Renderer != null) _right.Renderer.shadowCastingMode = shadowMode;
                if (_left != null && _left.Renderer != null) _left.Renderer.shadowCastingMode = shadowMode;
                bool useSharedView = _isLocal && !_thirdPerson;
                FriskMap view = ViewMap();
                // Radar boosters keep the view at the eye with no scale.
                if (held is RadarBoosterItem) { view.To = view.From; view.Scale = 1f; }
                if (shovel && _view != null && _player.gameplayCamera != null)
                {
                    Transform eye = _player.gameplayCamera.transform;
                    // Shovels shrink the view slightly and shift it forward and down along the
                    // camera.
                    view.Scale *= .93f;
                    view.To += eye.forward * .055f - eye.up * .025f;
                }
                if (_view != null) _view.Follow(view, viewLayer, useSharedView, false);
                // Body-mounted item proxies are recentered on their target after following.
                if (_item != null) { _item.Follow(item, view, worldLayer, viewLayer, useSharedView, false); if (jetpack || backpack || boombox || belt)
                        _item.CenterWorldCopyOn(item.To); }
                UpdateWornBags(held, view, worldLayer, viewLayer);
                // Hiding is repeated every frame so the originals stay hidden.
                HideOriginals();
            } catch (Exception e) { FriskPlugin.Log.LogError("FRISK_38 pose error; visual disabled and originals restored: " + e); Release(); enabled = false; }
        }

        /// <summary>
        /// Poses the right arm from the native shop-hand direction instead of copying the hand,
        /// solves the left arm as support and returns the item map.
        /// </summary>
        FriskMap PoseShopGrip(float scale)
        {
            // The root rotation relative to the player's yaw only, ignoring pitch and roll.
            Quaternion toShopHand = _root.transform.rotation * Quaternion.Inverse(Quaternion.Euler(0, _player.transform.eulerAngles.y, 0));
            Transform shopHand = _rightGrip.Source, support = _leftGrip.Source;
            Vector3 shoulder = _rig[RHand].position;
            float min, max; ArmLimits(RArm, RForearm, RHand, out min, out max);
            if (_sourceUpperRight != null && _sourceForeRight != null)
            {
                // Places the target from the rig upper arm along the native upper-arm-to-hand
                // direction, scaled by the rig's maximum reach over the native arm length. Native
                // arms shorter than .02 are skipped.
                float sourceArm = Vector3.Distance(_sourceUpperRight.position, _sourceForeRight.position) + Vector3.Distance(_sourceForeRight.position, shopHand.position);
                if (sourceArm > .02f)
                    shoulder = _rig[RArm].position + toShopHand * (shopHand.position - _sourceUpperRight.position) * (max / sourceArm);
            }
            Vector3 localShoulder = _root.transform.InverseTransformPoint(shoulder) - _root.transform.InverseTransformPoint(_rig[Spine].position);
            // A target inside this box around the spine (root-local units) is pushed forward to z
            // = .13. For example, local z .05 moves forward by .08 * _scale, so the hand clears
            // the torso.
            if (Mathf.Abs(localShoulder.x) < .19f && localShoulder.y > -.16f && localShoulder.y < .17f && localShoulder.z < .13f)
                shoulder += _root.transform.forward * ((.13f - localShoulder.z) * _scale);
            // Without a support hand the offset is zero and only the right arm is solved.
            Vector3 handOffset = support == null ? Vector3.zero : toShopHand * (support.position - shopHand.position) * scale;
            if (support != null)
            {
                float leftMin, leftMax;
                ArmLimits(LArm, LForearm, LHand, out leftMin, out leftMax);
                Vector3 sharedAnchor;
                if (FriskReachMath.SharedAnchor(shoulder, _rig[RArm].position, min, max,
                    _rig[LArm].position - handOffset, leftMin, leftMax, out sharedAnchor))
                    shoulder = sharedAnchor;
            }

            SolveArm(RArm, RForearm, RHand, shoulder);
            // The hand rotation follows the native grip frame, turned into the root's yaw,
            // regardless of where the arm ended up.
            _rig[RHand].rotation = toShopHand * _rightGrip.SourceFrame() * Quaternion.Inverse(_rightGrip.RestFrame);
            if (support != null)
            {
                SolveArm(LArm, LForearm, LHand, _rig[RHand].position + handOffset);
                _rig[LHand].rotation = toShopHand * _leftGrip.SourceFrame() * Quaternion.Inverse(_leftGrip.RestFrame);
            }
            return new FriskMap { From = shopHand.position, To = _rig[RHand].position, Turn = toShopHand, Scale = scale };
        }

        /// <summary>
        /// Skips null items, the held item, non-belt items and items held by another player. The
        /// set ignores duplicates.
        /// </summary>
        void AddBagSlot(GrabbableObject candidate, GrabbableObject held)
        {
            if (candidate == null || candidate == held || !IsBeltBag(candidate)) return;
            if (candidate.playerHeldBy != null && candidate.playerHeldBy != _player) return;
            _bagSlots.Add(candidate);
        }

        void UpdateWornBags(GrabbableObject held, FriskMap viewMap, int worldLayer, int viewLayer)
        {
            _bagSlots.Clear();
            if (_player.ItemSlots != null)
                foreach (GrabbableObject item in _player.ItemSlots) AddBagSlot(item, held);
            AddBagSlot(_player.ItemOnlySlot, held);

            _removedBags.Clear();
            // Unity's overloaded null check also catches destroyed items. Removals are gathered
            // first because the dictionary cannot change while it is being enumerated.
            foreach (KeyValuePair<GrabbableObject, FriskItemProxy> pair in _wornBags)
                if (pair.Key == null || !_bagSlots.Contains(pair.Key)) _removedBags.Add(pair.Key);
            foreach (GrabbableObject item in _removedBags) { if (_wornBags[item] != null) _wornBags[item].Dispose(); _wornBags.Remove(item); }

            foreach (GrabbableObject bag in _bagSlots)
            {
                FriskItemProxy proxy;
                if (!_wornBags.TryGetValue(bag, out proxy))
                {
                    // A failed creation is stored as null, so it is neither retried nor drawn.
                    try { proxy = FriskItemProxy.Create(bag, _root.transform, _isLocal ? _player.gameplayCamera : null); }
                    catch (Exception e) { proxy = null; FriskPlugin.Log.LogWarning("Frisk belt visual unavailable; retaining original: " + e.Message); }
                    _wornBags.Add(bag, proxy);
                }
                Vector3 source; Vector3 target;
                if (proxy != null && proxy.TryGetWorldCenter(out source))
                {
                    // A fixed pelvis-local point, so the bag follows hip motion.
                    target = _rig[Pelvis].TransformPoint(new Vector3(.12f, .074f, .135f));
                    FriskMap map = new FriskMap { From = source, To = target, Scale = _heightRatio * _itemScale,
                        Turn = _root.transform.rotation * Quaternion.Inverse(Quaternion.Euler(0, _player.transform.eulerAngles.y, 0)) };
                    proxy.Follow(map, viewMap, worldLayer, viewLayer, _isLocal && !_thirdPerson, true);
                    proxy.CenterWorldCopyOn(target);
                }
            }
        }

        void ApplyPose()
        {
            // Emoting or a missing camera uses the body's facing. The vertical part is dropped,
            // and a near-vertical aim falls back to the body forward.
            Vector3 aim = !_emoting && _player.gameplayCamera != null ? _player.gameplayCamera.transform.forward : _player.transform.forward;
            aim.y = 0; if (aim.sqrMagnitude < .0001f) aim = _player.transform.forward;
            _root.transform.rotation = Quaternion.LookRotation(aim.normalized, Vector3.up);
            Vector3 hipDelta = _native[Pelvis] == null ? Vector3.zero :
                _player.transform.InverseTransformPoint(_native[Pelvis].position) - _nativePelvisRest;
            // Sideways hip sway is clamped to ±.035 player units before scaling.
            hipDelta.x = Mathf.Clamp(hipDelta.x, -.035f, .035f);
            // Lifts the root so the asset sole sits on the native floor, shifts it by the body
            // center x and adds the scaled hip displacement.
            _root.transform.localPosition = new Vector3(_bodyCenterX, _floor - FriskAsset.SourceMinY * _scale, 0f)
                + hipDelta * _hipScale;
            // Offset from the native frame to the root frame. Joints use it to carry native
            // rotations over.
            Quaternion offset = _root.transform.rotation * Quaternion.Inverse(_source.transform.rotation * _basis);
            // Applied in parent-first order so each child builds on its parent's pose.
            foreach (int i in Order) _joints[i].Apply(offset);
            // While grounded, the root is raised so neither sole sinks below the floor, by at most
            // .25 per frame.
            if (_player.thisController != null && _player.thisController.isGrounded)
            {
                float lowest = float.MaxValue;
                foreach (int i in new[] { LFoot, RFoot })
                {
                    // The foot's local point at the asset sole height, measured from its rest y.
                    Vector3 sole = _rig[i].TransformPoint(new Vector3(0, FriskAsset.SourceMinY - Rest[i].y, 0));
                    lowest = Mathf.Min(lowest, _player.transform.InverseTransformPoint(sole).y);
                }
                if (lowest < _floor) _root.transform.localPosition += Vector3.up * Mathf.Min(_floor - lowest, .25f);
            }
        }
        /// <summary>
        /// Two-bone solve toward the target. The pole points outward on each side, slightly down
        /// and back. If the solver fails, the arm keeps its current rotations.
        /// </summary>
        void SolveArm(int a, int b, int h, Vector3 target)
        {
            Transform upper = _rig[a], fore = _rig[b], hand = _rig[h];
            Vector3 rest = upper.position; Vector3 pole = _root.transform.TransformDirection(new Vector3(a == LArm ? -1 : 1, -.2f, -.5f));
            Vector3 newFore, newHand;
            if (FriskReachMath.TwoBone(rest, fore.position, hand.position, target, pole, out newFore, out newHand))
            {
                // Rotating the upper arm first moves the forearm and hand. The next line therefore
                // measures the forearm from its updated position.
                upper.rotation = Quaternion.FromToRotation(fore.position - rest, newFore - rest) * upper.rotation;
                fore.rotation = Quaternion.FromToRotation(hand.position - fore.position, newHand - fore.position) * fore.rotation;
            }
        }
        /// <summary>
        /// Reach limits come from the current rig bone lengths, which include the root scale.
        /// </summary>
        void ArmLimits(int upper, int fore, int hand, out float min, out float max)
        {
            FriskReachMath.Limits((_rig[fore].position - _rig[upper].position).magnitude,
                (_rig[hand].position - _rig[fore].position).magnitude, out min, out max);
        }
        void HideOriginals()
        {
            if (_original != null) foreach (Renderer r in _original) if (r != null) r.forceRenderingOff = true;
            if (_view != null && _player.thisPlayerModelArms != null) _player.thisPlayerModelArms.forceRenderingOff = true;
        }
        /// <summary>
        /// Idempotent through _released. It restores the crosshair, nameplate and original
        /// rendering flags and destroys every proxy, skin, the root and the owned assets.
        /// </summary>
        public void Release()
        {
            if (_released) return; _released = true; _ready = false;
            if (_isLocal) FriskCrosshairHider.Apply(false);
            if (_nameplate != null) _nameplate.Restore(); _nameplate = null;
            if (_item != null) _item.Dispose(); _item = null;
            foreach (KeyValuePair<GrabbableObject, FriskItemProxy> pair in _wornBags) if (pair.Value != null) pair.Value.Dispose();
            _wornBags.Clear(); _bagSlots.Clear(); _removedBags.Clear();
            if (_view != null) _view.Dispose(); if (_left != null) _left.Dispose(); if (_right != null) _right.Dispose();
            if (_original != null) for (int i = 0; i < _original.Length; i++) if (_original[i] != null) _original[i].forceRenderingOff = _originalForce[i];
            if (_view != null && _player != null && _player.thisPlayerModelArms != null) _player.thisPlayerModelArms.forceRenderingOff = _armsForce;
            // The root is deactivated before Destroy so it stops rendering within the current
            // frame.
            if (_root != null) { _root.SetActive(false); Destroy(_root); }
            foreach (Mesh m in _ownedMeshes) if (m != null) Destroy(m);
            foreach (Material m in _ownedMaterials) if (m != null) Destroy(m);
        }
        /// <summary>
        /// Re-hides the nameplate only while the visual is active for the same suit.
        /// </summary>
        internal void EnforceNameplate()
        {
            if (_ready && !_released && _player != null && _player.currentSuitID == _suit)
                if (_nameplate != null) _nameplate.Hide();
        }
        /// <summary>
        /// An outside disable tears down and removes the component. A disable that comes after
        /// Release does nothing.
        /// </summary>
        void OnDisable() { if (!_released) { Release(); Destroy(this); } }
        void OnDestroy() { Release(); }
    }
}
