// Small replacement of the emote library "com.weliveinasociety.CustomEmotesAPI", with just the members
// 004's bridge reads by reflection: each player's bone mapper, its playing clip and third-person state.
// The host's `emote NAME` / `emote stop` plays or stops a clip on the local player.
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace EmotesAPI
{
    [BepInPlugin("com.weliveinasociety.CustomEmotesAPI", "Custom Emotes API", "2.2.0")]
    public partial class CustomEmotesAPI : BaseUnityPlugin
    {
        public static bool LCThirdPersonPresent;

        // Plays the named clip on a player (null stops it).
        public static void PlayEmote(GameObject player, string clipName)
        {
            if (!BoneMapper.playersToMappers.TryGetValue(player, out var mapper)) BoneMapper.playersToMappers[player] = mapper = new BoneMapper();
            mapper.currentClip = clipName == null ? null : new CustomAnimationClip { name = clipName };
            if (clipName == null) mapper.isInThirdPerson = false;
            Debug.Log(clipName == null ? "[emote] stopped" : "[emote] playing " + clipName);
        }
    }

    public partial class CustomAnimationClip
    {
        public string name;
        public bool allowThirdPerson = true, forceCameraMode, thirdPerson = true;
    }

    public partial class BoneMapper
    {
        public static Dictionary<GameObject, BoneMapper> playersToMappers = new Dictionary<GameObject, BoneMapper>();
        public CustomAnimationClip currentClip;
        public bool isInThirdPerson;

        public void TurnOnThirdPerson()
        {
            if (!isInThirdPerson) Debug.Log("[emote] third person on");
            isInThirdPerson = true;
        }
    }
}
