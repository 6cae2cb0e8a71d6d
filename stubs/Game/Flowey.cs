// Plain stand-in for the host game's classes and members that FLOWEY (002) and its parts touch: the
// Cadaver Bloom enemy, enemy collision triggers, the HUD's scan nodes, batteries, shovels.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

// The game's Cadaver Bloom: a plant that bursts out of a body, sprouts legs and chases players.
public partial class CadaverBloomAI : EnemyAI
{
    public bool hasBurst;
    public SkinnedMeshRenderer thisSkinnedRenderer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void KillEnemy(bool destroy = false)
    {
        base.KillEnemy(destroy);
    }
}

// The game's hitbox bridge: passes trigger contacts on to its enemy.
public partial class EnemyAICollisionDetect : MonoBehaviour
{
    public EnemyAI mainScript;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTriggerStay(Collider other)
    {
        if (mainScript != null && other.GetComponent<PlayerControllerB>() is PlayerControllerB p && p != null) mainScript.OnCollideWithPlayer(other);
    }
}

public partial class Shovel : GrabbableObject { }
public partial class ShotgunItem : GrabbableObject { }

public partial class Battery
{
    public bool empty;
    public float charge;
    public Battery(bool isEmpty, float newCharge) { empty = isEmpty; charge = newCharge; }
}

public partial class EnemyAI
{
    public PlayerControllerB targetPlayer;
    public bool movingTowardsTargetPlayer, inSpecialAnimation, isOutside;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void KillEnemy(bool destroy = false)
    {
        if (isEnemyDead) return;
        isEnemyDead = true;
        Debug.Log($"[game] {enemyType?.enemyName ?? name} died");
        if (destroy) Destroy(gameObject);
    }
}

public partial class CadaverBloomAI
{
    // Wears the suit's material on its body.
    public void SetSuit(int suitId)
    {
        if (thisSkinnedRenderer != null && thisSkinnedRenderer.sharedMaterial != null) thisSkinnedRenderer.sharedMaterial.name = "Suit" + suitId;
    }

    // Once burst, it walks to its target while chasing.
    public override void DoAIInterval()
    {
        if (!hasBurst || inSpecialAnimation || agent == null) return;
        if (movingTowardsTargetPlayer && targetPlayer != null) agent.SetDestination(targetPlayer.transform.position);
    }
}

public partial class EnemyAI
{
    // Shows or hides the enemy's body renderers.
    public void EnableEnemyMesh(bool enable, bool overrideDoNotSet = false, bool includeScanNode = true)
    {
        foreach (var r in GetComponentsInChildren<Renderer>(true)) r.enabled = enable;
    }
}

public partial class Item
{
    public int itemId;
    public bool twoHandedAnimation, itemSpawnsOnGround, allowDroppingAheadOfPlayer, saveItemVariable;
    public float batteryUsage;
}

public partial class GrabbableObject
{
    public Battery insertedBattery;

    // The game calls these for an item whose Item has saveItemVariable.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual int GetItemDataToSave() => 0;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void LoadItemSaveData(int saveData) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DiscardItemOnClient() => playerHeldBy?.Discard();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnDestroy() { }
}

namespace GameNetcodeStuff
{
    public partial class PlayerControllerB
    {
        public float sprintMeter = 1f;
        public bool isExhausted, isGrabbingObjectAnimation, inSpecialInteractAnimation;

        // The server's answer to a grab, run on every client: a validated grab puts the item in the
        // holder's hand, a refused one leaves it in the world.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GrabObjectClientRpc(bool grabValidated, NetworkObjectReference grabbedObject)
        {
            if (!grabbedObject.TryGet(out NetworkObject net)) return;
            var item = net.GetComponentInChildren<GrabbableObject>();
            if (grabValidated) item.transform.SetParent(item.parentObject, true);
            else item.transform.SetParent(null, true);
        }

        // The server's copy of a player's damage; the host is that server.
        public void DamagePlayerServerRpc(int damageNumber, int newHealthAmount) =>
            Debug.Log($"[game] {playerUsername} health {newHealthAmount} reported to the server ({damageNumber} damage)");
    }
}

public partial class HUDManager
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1") =>
        Debug.Log($"[tip] {headerText} / {bodyText}");

    public void UpdateHealthUI(int health, bool hurtPlayer = true) { }
}

public partial class StartOfRound
{
    // The saved items come back when the game starts.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() => GameNetworkManager.Instance?.LoadSavedItems();

    // The ship's furniture and items reset between runs.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetShip() => Debug.Log("[game] ship reset");
}

// The game's shovel: a swing hits what is in front of the holder's camera.
public partial class Shovel
{
    public int shovelHitForce = 1;

    public void HitShovel(bool cancel = false)
    {
        if (cancel || playerHeldBy == null) return;
        Transform eye = playerHeldBy.gameplayCamera.transform;
        var hitEnemies = new HashSet<EnemyAI>();
        foreach (var hit in Physics.SphereCastAll(eye.position + eye.right * -0.35f, 0.8f, eye.forward, 1.5f, 1 << LayerMask.NameToLayer("Enemies"), QueryTriggerInteraction.Collide))
        {
            var detect = hit.collider.GetComponent<EnemyAICollisionDetect>();
            if (detect == null || detect.mainScript == null || !hitEnemies.Add(detect.mainScript)) continue;
            Debug.Log($"[game] shovel hit {detect.mainScript.enemyType?.enemyName ?? detect.mainScript.name} (force {shovelHitForce})");
            detect.mainScript.HitEnemy(shovelHitForce, playerHeldBy, true, -1);
        }
        if (hitEnemies.Count == 0) Debug.Log("[game] shovel hit nothing");
    }
}

// The HUD's scanner: a ping gives each scan node in range a HUD element with a header and a sub
// text; each frame UpdateScanNodes writes the nodes' texts into their elements.
public partial class HUDManager
{
    public TMPro.TMP_FontAsset hudFont;
    public List<RectTransform> scanElements = new List<RectTransform>();
    private Dictionary<RectTransform, ScanNodeProperties> scanNodes = new Dictionary<RectTransform, ScanNodeProperties>();

    // Shows the given nodes, each on a free element; returns the element of each.
    public RectTransform[] PingScan(IEnumerable<ScanNodeProperties> nodes)
    {
        var shown = new List<RectTransform>();
        foreach (var node in nodes)
        {
            RectTransform element = null;
            foreach (var pair in scanNodes) if (pair.Value == node) element = pair.Key;
            if (element == null) element = scanElements.Find(e => !scanNodes.ContainsKey(e)) ?? NewScanElement();
            scanNodes[element] = node;
            element.gameObject.SetActive(true);
            shown.Add(element);
        }
        return shown.ToArray();
    }

    RectTransform NewScanElement()
    {
        var go = new GameObject("ScanObject" + scanElements.Count);
        var rect = go.AddComponent<RectTransform>();
        rect.SetParent(transform, false);
        foreach (string part in new[] { "Header", "SubText" })
        {
            var child = new GameObject(part);
            child.AddComponent<RectTransform>().SetParent(rect, false);
            var text = child.AddComponent<TMPro.TextMeshProUGUI>();
            text.font = hudFont;
            text.fontSize = 20f;
        }
        go.SetActive(false);
        scanElements.Add(rect);
        return rect;
    }

    readonly Dictionary<RectTransform, string> shownHeaders = new Dictionary<RectTransform, string>();

    void Update()
    {
        UpdateScanNodes();
        // An element that stops showing its node is reported once.
        foreach (var element in scanElements)
            if (!element.gameObject.activeSelf && shownHeaders.Remove(element, out string header)) Debug.Log($"[scan] {header} off the HUD");
        foreach (var pair in scanNodes) shownHeaders[pair.Key] = pair.Key.GetComponentsInChildren<TMPro.TextMeshProUGUI>(true)[0].text;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateScanNodes()
    {
        foreach (var pair in new List<KeyValuePair<RectTransform, ScanNodeProperties>>(scanNodes))
        {
            if (pair.Value == null || !pair.Value.gameObject.activeInHierarchy) { scanNodes.Remove(pair.Key); pair.Key.gameObject.SetActive(false); continue; }
            var texts = pair.Key.GetComponentsInChildren<TMPro.TextMeshProUGUI>(true);
            texts[0].text = pair.Value.headerText;
            texts[1].text = pair.Value.subText;
        }
    }
}

public partial class GameNetworkManager
{
    // The folder the save file goes to (the host's game folder).
    public static string saveFolder;
    static string SaveFile => System.IO.Path.Combine(saveFolder ?? ".", "SaveFile.txt");

    // Saves the ship's items, then writes each spawned item's name, place, value and, where its Item
    // asks, its own save data.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveGame()
    {
        SaveItemsInShip();
        var lines = new List<string>();
        foreach (var item in Object.FindObjectsOfType<GrabbableObject>())
        {
            if (item.itemProperties == null || !item.IsSpawned) continue;
            int data = item.itemProperties.saveItemVariable ? item.GetItemDataToSave() : 0;
            Vector3 p = item.transform.position;
            lines.Add(string.Join("\t", item.itemProperties.itemName, p.x.ToString(System.Globalization.CultureInfo.InvariantCulture),
                p.y.ToString(System.Globalization.CultureInfo.InvariantCulture), p.z.ToString(System.Globalization.CultureInfo.InvariantCulture), item.scrapValue, data));
        }
        System.IO.File.WriteAllLines(SaveFile, lines);
        Debug.Log($"[game] saved {lines.Count} items");
    }

    // The host spawns the saved items again and hands each its save data.
    internal void LoadSavedItems()
    {
        if (!System.IO.File.Exists(SaveFile) || !NetworkManager.Singleton.IsServer) return;
        foreach (string line in System.IO.File.ReadAllLines(SaveFile))
        {
            string[] f = line.Split('\t');
            Item item = null;
            foreach (var i in Resources.FindObjectsOfTypeAll<Item>()) if (i.itemName == f[0] && i.spawnPrefab != null) item = i;
            if (item == null) continue;
            float F(int k) => float.Parse(f[k], System.Globalization.CultureInfo.InvariantCulture);
            var spawned = RoundManager.SpawnItem(item, new Vector3(F(1), F(2), F(3)), false);
            spawned.SetScrapValue(int.Parse(f[4]));
            if (item.saveItemVariable) spawned.LoadItemSaveData(int.Parse(f[5]));
            Debug.Log($"[game] loaded {item.itemName} (value {spawned.scrapValue}, data {f[5]})");
        }
    }
}
