// Plain stand-in for the host game's items, scan nodes and enemies.
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class Item : ScriptableObject
{
    public string itemName;
    public bool isScrap, requiresBattery, itemIsTrigger, twoHanded, canBeGrabbedBeforeGameStart, isConductiveMetal;
    public int minValue, maxValue;
    public float weight = 1f, verticalOffset;
    public Vector3 positionOffset, rotationOffset, restingRotation;
    public string[] toolTips;
    public Sprite itemIcon;
    public GameObject spawnPrefab;
}

public class ScanNodeProperties : MonoBehaviour
{
    public string headerText, subText;
    public int nodeType, minRange, maxRange, creatureScanID, scrapValue;
    public bool requiresLineOfSight;
}

// The game's base of every grabbable item: the holder's hand carries it while held.
public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public bool grabbable = true, grabbableToEnemies = true, isInFactory, isHeld, isPocketed, isBeingUsed;
    public bool isInShipRoom, isInElevator;
    public int scrapValue;
    public PlayerControllerB playerHeldBy;
    public Transform parentObject;

    public virtual void Start() { }

    public virtual void Update() { }

    public virtual void LateUpdate()
    {
        if (parentObject == null) return;
        transform.rotation = parentObject.rotation * Quaternion.Euler(itemProperties.rotationOffset.x, itemProperties.rotationOffset.y, itemProperties.rotationOffset.z);
        transform.position = parentObject.position + parentObject.rotation * itemProperties.positionOffset;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void ItemActivate(bool used, bool buttonDown = true) { }

    public void UseItemOnClient(bool buttonDown = true)
    {
        if (isPocketed || playerHeldBy == null) return;
        ItemActivate(buttonDown, buttonDown);
    }

    public virtual void GrabItem() { }
    public virtual void EquipItem() { }
    public virtual void PocketItem() { }
    public virtual void DiscardItem() { }

    public void SetScrapValue(int setValueTo)
    {
        scrapValue = setValueTo;
        var node = GetComponentInChildren<ScanNodeProperties>(true);
        if (node != null) { node.scrapValue = setValueTo; node.subText = "Value: $" + setValueTo; }
    }
}

public class EnemyType : ScriptableObject
{
    public string enemyName;
}

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public int currentBehaviourStateIndex;
    public bool isEnemyDead;
}

public enum CauseOfDeath { Unknown, Bludgeoning, Gravity, Blast, Strangulation, Suffocation, Mauling, Gunshots, Crushing, Drowning, Abandoned, Electrocution, Kicking, Burning, Stabbing }
