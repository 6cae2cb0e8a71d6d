// Plain stand-in for the host game's own tools, suits and bodies: radar booster, belt bag, shovel, the
// suit rack's unlockables, the ship's map camera and a dead player's body.
using System.Collections.Generic;
using UnityEngine;

public partial class RadarBoosterItem : GrabbableObject { }

public partial class BeltBagItem : GrabbableObject { }

public partial class Shovel : GrabbableObject { }

public partial class UnlockableItem
{
    public string unlockableName;
    public int unlockableType;
    public Material suitMaterial;
}

public partial class UnlockablesList : ScriptableObject
{
    public List<UnlockableItem> unlockables = new List<UnlockableItem>();
}

public partial class ManualCameraRenderer : MonoBehaviour
{
    public Camera mapCamera;
}

// The ragdoll left where a player died.
public partial class DeadBodyInfo : MonoBehaviour
{
    public GameNetcodeStuff.PlayerControllerB playerScript;
    public int playerObjectId;
}
