// Plain stand-in for the host game's player: moves, looks, carries items in four slots, takes damage,
// dies and is revived.
using System.Linq;
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;

namespace GameNetcodeStuff
{
    public partial class PlayerControllerB : NetworkBehaviour
    {
        public string playerUsername = "Player";
        public int health = 100;
        public bool isPlayerDead;
        public bool isPlayerControlled = true;
        public bool isInsideFactory;
        public bool disableMoveInput, disableLookInput;
        public ulong playerClientId;
        public ulong actualClientId;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public int currentItemSlot;
        public GrabbableObject currentlyHeldObjectServer;
        public Camera gameplayCamera;
        public SkinnedMeshRenderer thisPlayerModel, thisPlayerModelLOD1, thisPlayerModelLOD2, thisPlayerModelArms;
        public Transform headCostumeContainer, headCostumeContainerLocal, lowerTorsoCostumeContainer;
        public Transform localItemHolder, serverItemHolder;
        public float grabDistance = 3f;
        public float movementSpeed = 4.6f;

        // The local player's E interacts with the trigger in front of their eyes.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            if (IsOwner && !isPlayerDead && UnityEngine.InputSystem.Keyboard.current.eKey.wasPressedThisFrame) Interact();
        }

        public void Grab(GrabbableObject item)
        {
            int slot = ItemSlots[currentItemSlot] == null ? currentItemSlot : System.Array.IndexOf(ItemSlots, null);
            if (slot < 0 || item.isHeld) return;
            if (currentlyHeldObjectServer != null) Pocket();
            currentItemSlot = slot;
            ItemSlots[slot] = item;
            currentlyHeldObjectServer = item;
            item.isHeld = true;
            item.isPocketed = false;
            item.playerHeldBy = this;
            carryWeight += Mathf.Max(0f, item.itemProperties.weight - 1f);
            item.parentObject = IsOwner ? localItemHolder : serverItemHolder;
            if (item.NetworkObject != null && item.NetworkObject.IsSpawned) GrabObjectClientRpc(true, new NetworkObjectReference(item.NetworkObject));
            item.GrabItem();
            item.EquipItem();
        }

        public void Pocket()
        {
            var item = currentlyHeldObjectServer;
            if (item == null) return;
            item.isPocketed = true;
            item.PocketItem();
            currentlyHeldObjectServer = null;
        }

        public void SwitchToSlot(int slot)
        {
            if (currentlyHeldObjectServer != null) Pocket();
            currentItemSlot = slot;
            var item = ItemSlots[slot];
            if (item == null) return;
            item.isPocketed = false;
            currentlyHeldObjectServer = item;
            item.EquipItem();
        }

        public void Discard()
        {
            var item = currentlyHeldObjectServer;
            if (item == null) return;
            ItemSlots[currentItemSlot] = null;
            currentlyHeldObjectServer = null;
            carryWeight -= Mathf.Max(0f, item.itemProperties.weight - 1f);
            item.parentObject = null;
            if (item.transform.parent != null && item.transform.IsChildOf(transform)) item.transform.SetParent(null, true);
            item.isHeld = false;
            item.isPocketed = false;
            item.playerHeldBy = null;
            item.transform.position = new Vector3(transform.position.x, 0f, transform.position.z) + transform.forward * 0.5f;
            item.DiscardItem();
        }

        /// <summary>
        /// Unlike the game's method, this stub ignores hasDamageSFX, callRPC and fallDamage. No
        /// hurt sound plays and no damage is sent to other clients, so health drops only on the
        /// instance that calls it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown,
            int deathAnimation = 0, bool fallDamage = false, Vector3 force = default)
        {
            if (isPlayerDead || !isPlayerControlled) return;
            health = Mathf.Max(0, health - damageNumber);
            Debug.Log($"[game] {playerUsername} took {damageNumber} damage ({causeOfDeath}), health {health}");
            if (health <= 0) KillPlayer(force, true, causeOfDeath, deathAnimation);
        }

        /// <summary>
        /// This stub kills the player on whichever instance calls it and sends nothing over the
        /// network. The game's method acts only for the owning client and tells the others by RPC.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, Vector3 positionOffset = default)
        {
            if (isPlayerDead) return;
            foreach (var _ in ItemSlots.Where(i => i != null).ToArray())
            {
                SwitchToSlot(System.Array.FindIndex(ItemSlots, i => i != null));
                Discard();
            }
            isPlayerDead = true;
            isPlayerControlled = false;
            health = 0;
            var ragdolls = StartOfRound.Instance.playerRagdolls;
            if (spawnBody && ragdolls.Count > 0)
            {
                var body = Instantiate(ragdolls[deathAnimation >= 0 && deathAnimation < ragdolls.Count ? deathAnimation : 0], transform.position + positionOffset, transform.rotation);
                deadBody = body.GetComponent<DeadBodyInfo>();
                deadBody.playerScript = this;
            }
            Debug.Log($"[game] {playerUsername} died ({causeOfDeath}, body {deathAnimation})");
        }

        public void Revive()
        {
            if (deadBody != null) Destroy(deadBody.gameObject);
            deadBody = null;
            isPlayerDead = false;
            isPlayerControlled = true;
            health = 100;
            Debug.Log($"[game] {playerUsername} revived");
        }
    }
}
