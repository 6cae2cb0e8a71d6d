// Stand-in for Unity.Netcode's NetworkBehaviour: a behaviour that knows its NetworkObject and whether this
// peer is the server or the owner.
using UnityEngine;

namespace Unity.Netcode
{
    public partial class NetworkBehaviour : MonoBehaviour
    {
        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public bool IsServer => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
        /// <summary>
        /// Here this always equals IsServer; in Netcode IsHost also requires the server to be a
        /// client, so it is false on a dedicated server.
        /// </summary>
        public bool IsHost => IsServer;
        public bool IsClient => NetworkManager.Singleton != null && NetworkManager.Singleton.IsClient;
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();
        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0;
        public ulong OwnerClientId => NetworkObject != null ? NetworkObject.OwnerClientId : 0;
        public bool IsOwner => NetworkManager.Singleton != null && OwnerClientId == NetworkManager.Singleton.LocalClientId;
        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;

        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
    }
}
