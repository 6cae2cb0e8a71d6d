// Plain stand-in for the host game's items, enemies and players.
using Unity.Netcode;
using UnityEngine;

public class Item : ScriptableObject
{
    public string itemName;
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public int scrapValue;
    public bool isHeld;
    public bool isPocketed;
    public GameNetcodeStuff.PlayerControllerB playerHeldBy;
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

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public string playerUsername = "Player";
        public int health = 100;
        public bool isPlayerDead;
        public bool isPlayerControlled = true;
        public ulong playerClientId;
        public ulong actualClientId;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public int currentItemSlot;
        public GrabbableObject currentlyHeldObjectServer;
    }
}
