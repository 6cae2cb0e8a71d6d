// Stand-in for Unity.Netcode's NetworkObject and spawn manager: Spawn assigns ids, fills SpawnedObjects
// and calls OnNetworkSpawn on the object's behaviours.
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public partial class NetworkObject : MonoBehaviour
    {
        [field: System.NonSerialized] public ulong NetworkObjectId { get; internal set; }
        [field: System.NonSerialized] public bool IsSpawned { get; internal set; }
        [field: System.NonSerialized] public ulong OwnerClientId { get; internal set; }

        /// <summary>
        /// destroyWithScene is ignored, so scene unloads never despawn the object here.
        /// </summary>
        public void Spawn(bool destroyWithScene = false) => NetworkManager.Singleton.SpawnManager.Spawn(this, NetworkManager.ServerClientId);
        public void SpawnWithOwnership(ulong clientId, bool destroyWithScene = false) => NetworkManager.Singleton.SpawnManager.Spawn(this, clientId);
        /// <summary>
        /// This only sets the field and can be called from any peer; Netcode throws on a non-server
        /// peer and raises ownership-change callbacks.
        /// </summary>
        public void ChangeOwnership(ulong newOwnerClientId) => OwnerClientId = newOwnerClientId;

        public void Despawn(bool destroy = true)
        {
            if (!IsSpawned) return;
            IsSpawned = false;
            NetworkManager.Singleton.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
            foreach (var b in GetComponentsInChildren<NetworkBehaviour>(true)) b.OnNetworkDespawn();
            if (destroy) Destroy(gameObject);
        }
    }

    public partial class NetworkSpawnManager
    {
        ulong nextId = 1;
        public Dictionary<ulong, NetworkObject> SpawnedObjects { get; } = new Dictionary<ulong, NetworkObject>();

        internal void Spawn(NetworkObject obj, ulong owner)
        {
            if (obj.IsSpawned) return;
            obj.NetworkObjectId = nextId++;
            obj.OwnerClientId = owner;
            obj.IsSpawned = true;
            SpawnedObjects[obj.NetworkObjectId] = obj;
            foreach (var b in obj.GetComponentsInChildren<NetworkBehaviour>(true)) b.OnNetworkSpawn();
        }
    }
}

namespace Unity.Netcode
{
    public partial struct NetworkObjectReference
    {
        readonly ulong id;
        public NetworkObjectReference(NetworkObject networkObject) { id = networkObject.NetworkObjectId; }
        public ulong NetworkObjectId => id;

        public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null)
        {
            var manager = networkManager ?? NetworkManager.Singleton;
            networkObject = null;
            return manager != null && manager.SpawnManager.SpawnedObjects.TryGetValue(id, out networkObject);
        }
    }
}
