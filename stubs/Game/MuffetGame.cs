// Plain stand-in for the host game's classes as the spider enemy, her donut and her tea use them:
// interact triggers, shovels, physics props, enemy contact boxes, the player's carrying and fear
// state, the HUD, the round's enemy spawning steps and the ship save.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;

public partial class InteractEvent : UnityEvent<PlayerControllerB> { }
public partial class InteractEventFloat : UnityEvent<float> { }

// The game's "press E here" spot: the local player's interact calls onInteract while it is interactable.
public partial class InteractTrigger : MonoBehaviour
{
    public InteractEvent onInteract, onInteractEarly, onCancelAnimation, onStopInteract;
    public InteractEventFloat holdingInteractEvent;
    public bool holdInteraction, interactable = true;
    public string hoverTip, disabledHoverTip;
    public Sprite hoverIcon, disabledHoverIcon;
}

// The game's plain grabbable prop.
public partial class PhysicsProp : GrabbableObject { }

// The game's shovel remembers who last held it.
public partial class Shovel : GrabbableObject
{
    public PlayerControllerB previousPlayerHeldBy;

    public override void EquipItem() => previousPlayerHeldBy = playerHeldBy;

}

public partial class EnemyType
{
    public bool canDie = true, canBeStunned = true, destroyOnDeath = true;
    public AnimationCurve probabilityCurve, numberSpawnedFalloff;
    public AudioClip hitBodySFX;
}

public partial class EnemyAI
{
    public bool moveTowardsDestination;
    public float syncMovementSpeed, updatePositionThreshold;
}

public partial class Item
{
    public bool meshOffset;
    public string grabAnim;
    public int creditsWorth;
}

public partial class GrabbableObject
{
    public Collider[] propColliders;
    public Vector3 targetFloorPosition, startFallingPosition;
    public float fallTime;
    public bool reachedFloorTarget;
}

namespace GameNetcodeStuff
{
    public partial class PlayerControllerB
    {
        public bool isHoldingObject, twoHanded, twoHandedAnimation, isInHangarShipRoom, isSprinting;
        public Animator playerBodyAnimator;
        public Transform localArmsTransform;
        public float jumpForce = 13f, carryWeight = 1f, drunkness, drunknessInertia;
        GrabbableObject currentlyHeldObject;

        public void JumpToFearLevel(float targetFearLevel, bool onlyGoUp = true) =>
            Debug.Log($"[game] {playerUsername} fear level {targetFearLevel:F2}");

        // The held item leaves the hand and its slot; the server despawns it.
        public void DespawnHeldObject() => DestroyItemInSlotAndSync(currentItemSlot);

        public void DestroyItemInSlotAndSync(int itemSlot)
        {
            var item = ItemSlots[itemSlot];
            if (item == null) return;
            ItemSlots[itemSlot] = null;
            carryWeight -= Mathf.Max(0f, item.itemProperties.weight - 1f);
            if (currentlyHeldObjectServer == item) { currentlyHeldObjectServer = null; isHoldingObject = false; }
            item.isHeld = false;
            item.isPocketed = false;
            item.playerHeldBy = null;
            item.parentObject = null;
            Debug.Log($"[game] {playerUsername} gave up {item.itemProperties?.itemName} from slot {itemSlot}");
            if (IsServer && item.NetworkObject != null) item.NetworkObject.Despawn();
        }

        // E: the interact trigger the player looks at, within reach.
        void Interact()
        {
            Transform eye = gameplayCamera.transform;
            if (!Physics.Raycast(eye.position, eye.forward, out RaycastHit hit, grabDistance, 1 << LayerMask.NameToLayer("InteractableObject"), QueryTriggerInteraction.Collide)) return;
            var trigger = hit.collider.GetComponent<InteractTrigger>();
            if (trigger == null || !trigger.interactable) return;
            Debug.Log($"[game] {playerUsername} interacts: {trigger.hoverTip}");
            trigger.onInteract?.Invoke(this);
        }
    }
}

public partial class HUDManager
{
    public AudioSource UIAudio;
    public GameObject holdingTwoHandedItem;
    public UnityEngine.UI.Graphic[] itemSlotIcons;

    public void UpdateWeightCounter() { }
}

public partial class RoundManager
{
    public Transform spawnedScrapContainer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetEnemySpawningVariables() { }

    // The host's enemy spawning for the round.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BeginEnemySpawning() => SpawnEnemyInLevel();
}

public partial class StartOfRound
{
    public Collider shipBounds;
}

public partial class GameNetworkManager
{
    public string currentSaveFileName = "LCSaveFile1";

    // Writes the ship's items to the save file: each item's index in the game's item list.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveItemsInShip()
    {
        var all = StartOfRound.Instance.allItemsList.itemsList;
        var ids = new List<int>();
        foreach (var item in FindObjectsOfType<GrabbableObject>())
            if (item.isInShipRoom && !item.isHeld && item.itemProperties != null && all.Contains(item.itemProperties)) ids.Add(all.IndexOf(item.itemProperties));
        ES3.Save("shipGrabbableItemIDs", ids.ToArray(), currentSaveFileName);
        Debug.Log($"[game] saved {ids.Count} ship items to {currentSaveFileName}");
    }
}

// The game's save store: int arrays by key in a text file under the game's data folder, one
// "key = 1,2,3" a line.
public static partial class ES3
{
    static string PathOf(string filePath) => Path.Combine(Application.persistentDataPath, filePath);

    static Dictionary<string, string> Read(string filePath)
    {
        var values = new Dictionary<string, string>();
        if (!File.Exists(PathOf(filePath))) return values;
        foreach (string line in File.ReadAllLines(PathOf(filePath)))
        {
            int eq = line.IndexOf(" = ", System.StringComparison.Ordinal);
            if (eq > 0) values[line.Substring(0, eq)] = line.Substring(eq + 3);
        }
        return values;
    }

    public static void Save<T>(string key, T value, string filePath)
    {
        var values = Read(filePath);
        values[key] = string.Join(",", (int[])(object)value);
        Directory.CreateDirectory(Application.persistentDataPath);
        File.WriteAllLines(PathOf(filePath), values.Select(v => v.Key + " = " + v.Value));
    }

    public static T Load<T>(string key, string filePath)
    {
        if (!Read(filePath).TryGetValue(key, out string text)) throw new KeyNotFoundException("Key \"" + key + "\" was not found in " + filePath);
        return (T)(object)(text.Length == 0 ? new int[0] : text.Split(',').Select(int.Parse).ToArray());
    }
}
