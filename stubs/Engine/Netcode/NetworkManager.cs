// Stand-in for Unity.Netcode: one process is one peer, the host (client 0) by default or a guest (client 1).
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public partial class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; private set; }

        public bool IsServer { get; private set; }
        public bool IsHost => IsServer;
        public bool IsClient => IsListening;
        public bool IsListening { get; private set; }
        public ulong LocalClientId { get; private set; }
        public List<ulong> ConnectedClientsIds { get; } = new List<ulong>();
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public event System.Action<ulong> OnClientConnectedCallback;
        // A client joined (the host's `clients`).
        public void ClientConnected(ulong clientId)
        {
            if (!ConnectedClientsIds.Contains(clientId)) ConnectedClientsIds.Add(clientId);
            OnClientConnectedCallback?.Invoke(clientId);
        }
        public NetworkSpawnManager SpawnManager { get; private set; }

        void Awake() => Singleton = this;

        public bool StartHost() => Begin(true, 0);
        public bool StartClient() => Begin(false, 1);

        // The session's spawned objects are despawned; they stay in the scene.
        public void Shutdown()
        {
            foreach (var obj in new List<NetworkObject>(SpawnManager.SpawnedObjects.Values)) obj.Despawn(false);
            IsListening = false;
            CustomMessagingManager = null;
            ConnectedClientsIds.Clear();
        }

        /// <summary>
        /// The peer is connected at once, and no OnClientConnectedCallback is raised for the local
        /// client, unlike Netcode, which connects a client asynchronously and raises that callback
        /// for the host itself in StartHost.
        /// </summary>
        bool Begin(bool server, ulong id)
        {
            IsServer = server;
            LocalClientId = id;
            IsListening = true;
            CustomMessagingManager = new CustomMessagingManager(this);
            SpawnManager = new NetworkSpawnManager();
            ConnectedClientsIds.Add(0);
            if (!server) ConnectedClientsIds.Add(id);
            return true;
        }
    }
}
