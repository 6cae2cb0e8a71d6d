// Plain stand-in for the host game's suits, nameplates, item-only slot, radar icons and dead bodies.
using UnityEngine;

namespace GameNetcodeStuff
{
    public partial class PlayerControllerB
    {
        public int currentSuitID;
        public DeadBodyInfo deadBody;
        public GrabbableObject ItemOnlySlot;
        public Canvas usernameCanvas;
        public Transform usernameBillboard;
        public TMPro.TextMeshProUGUI usernameBillboardText;
        public CanvasGroup usernameAlpha;
        public CharacterController thisController;
        public MeshFilter playerBadgeMesh;
        public MeshRenderer playerBetaBadgeMesh;
    }
}

public partial class StartOfRound
{
    public UnlockablesList unlockablesList;
    public ManualCameraRenderer mapScreen;
}

public partial class GrabbableObject
{
    public Transform radarIcon;
    public MeshRenderer mainObjectRenderer;
}
