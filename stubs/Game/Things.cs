// Plain stand-in for the host game's items, scan nodes and enemies.
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public partial class Item : ScriptableObject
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

public partial class ScanNodeProperties : MonoBehaviour
{
    public string headerText, subText;
    public int nodeType, minRange, maxRange, creatureScanID, scrapValue;
    public bool requiresLineOfSight;
}

// The game's base of every grabbable item: the holder's hand carries it while held.
public partial class GrabbableObject : NetworkBehaviour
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

public partial class EnemyType : ScriptableObject
{
    public string enemyName;
    public GameObject enemyPrefab;
    public int MaxCount = 1;
    public float PowerLevel = 1f;
    public bool isOutsideEnemy, isDaytimeEnemy;
}

public partial class SpawnableEnemyWithRarity
{
    public EnemyType enemyType;
    public int rarity;
    public SpawnableEnemyWithRarity() { }
    public SpawnableEnemyWithRarity(EnemyType enemyType, int rarity) { this.enemyType = enemyType; this.rarity = rarity; }
}

public partial class TerminalNode : ScriptableObject
{
    public string displayText;
    public int creatureFileID;
    public string creatureName;
}

public partial class TerminalKeyword : ScriptableObject
{
    public string word;
    public TerminalNode specialKeywordResult;
}

// The game's base of every enemy: the server runs its AI interval every 0.2 s.
public partial class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public int currentBehaviourStateIndex;
    public bool isEnemyDead;
    public int enemyHP = 3;
    public UnityEngine.AI.NavMeshAgent agent;
    public Animator creatureAnimator;
    public AudioSource creatureSFX, creatureVoice;
    public float AIIntervalTime = 0.2f;
    float nextInterval;

    public virtual void Start()
    {
        if (agent == null) agent = GetComponentInChildren<UnityEngine.AI.NavMeshAgent>();
    }

    public virtual void Update()
    {
        // In this stub the interval runs only on the server, and the base Update does nothing
        // else. In the game, the enemy's owning client runs DoAIInterval, and the base Update also
        // moves the enemy and syncs its position.
        if (isEnemyDead || !IsServer || Time.time < nextInterval) return;
        nextInterval = Time.time + AIIntervalTime;
        DoAIInterval();
    }

    public virtual void DoAIInterval() { }

    public virtual void OnCollideWithPlayer(Collider other) { }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        enemyHP -= force;
    }

    public void SwitchToBehaviourState(int stateIndex) => currentBehaviourStateIndex = stateIndex;
}

// The game's boombox: use toggles its music.
public partial class BoomboxItem : GrabbableObject
{
    public AudioSource boomboxAudio;
    public AudioClip[] musicAudios = new AudioClip[0];
    public bool isPlayingMusic;

    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        isPlayingMusic = !isPlayingMusic;
        if (!isPlayingMusic) { boomboxAudio.Stop(); return; }
        boomboxAudio.clip = musicAudios[0];
        boomboxAudio.loop = true;
        boomboxAudio.Play();
    }
}

public enum CauseOfDeath { Unknown, Bludgeoning, Gravity, Blast, Strangulation, Suffocation, Mauling, Gunshots, Crushing, Drowning, Abandoned, Electrocution, Kicking, Burning, Stabbing }
