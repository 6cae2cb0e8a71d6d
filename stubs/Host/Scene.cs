// The host's part: the game's scene, as the host game would build it before plug-ins load.
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

static class Scene
{
    public static PlayerControllerB LocalPlayer;

    public static void Build(NetworkManager net)
    {
        new GameObject("Floor");
        var round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        new GameObject("RoundManager").AddComponent<RoundManager>();
        new GameObject("HUDManager").AddComponent<HUDManager>();
        var gnm = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();

        LocalPlayer = new GameObject("Player").AddComponent<PlayerControllerB>();
        LocalPlayer.playerClientId = LocalPlayer.actualClientId = net.LocalClientId;
        LocalPlayer.playerUsername = "Player #" + net.LocalClientId;
        round.allPlayerScripts = new[] { LocalPlayer };
        round.localPlayerController = gnm.localPlayerController = LocalPlayer;
    }
}
