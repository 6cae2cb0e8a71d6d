// Stand-in for Unity.Netcode's network variables and RPCs: a variable holds its value and tells its
// listeners of each change; RPC attributes mark plain methods, which run where they are called.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Unity.Netcode
{
    public partial class NetworkVariable<T>
    {
        public delegate void OnValueChangedDelegate(T previousValue, T newValue);
        public OnValueChangedDelegate OnValueChanged;
        T value;

        public NetworkVariable(T value = default) { this.value = value; }

        public T Value
        {
            get => value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                T previous = this.value;
                this.value = value;
                OnValueChanged?.Invoke(previous, value);
            }
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public partial class ServerRpcAttribute : Attribute
    {
        public bool RequireOwnership = true;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public partial class ClientRpcAttribute : Attribute { }

    public partial struct ServerRpcReceiveParams
    {
        public ulong SenderClientId;
    }

    // Called locally, an RPC's sender is the local client.
    public partial struct ServerRpcParams
    {
        public ServerRpcReceiveParams Receive;
    }

    public partial class NetworkClient
    {
        public ulong ClientId;
        public NetworkObject PlayerObject;
    }

    public partial class NetworkManager
    {
        public Dictionary<ulong, NetworkClient> ConnectedClients =>
            ConnectedClientsIds.ToDictionary(id => id, id => new NetworkClient { ClientId = id });
    }

    public partial struct NetworkObjectReference
    {
        public static implicit operator NetworkObjectReference(NetworkObject networkObject) => new NetworkObjectReference(networkObject);
    }
}
