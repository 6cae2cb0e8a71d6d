// Stand-in for Unity.Netcode's NetworkBehaviour: a behaviour that knows whether this peer is the server.
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public bool IsServer => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
        public bool IsHost => IsServer;
    }
}
