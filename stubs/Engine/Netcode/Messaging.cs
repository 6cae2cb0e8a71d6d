// Stand-in for Unity.Netcode's named messages and Unity.Collections: messages are written to real byte
// buffers; one to the local client id is delivered to its handler, one to another id is printed.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public partial struct FastBufferWriter : IDisposable
    {
        List<byte> bytes;
        readonly int max;

        public FastBufferWriter(int size, Collections.Allocator allocator, int maxSize = -1)
        {
            bytes = new List<byte>(size);
            max = maxSize < size ? size : maxSize;
        }

        public int Length => bytes.Count;
        public byte[] ToArray() => bytes.ToArray();

        public void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            var one = new[] { value };
            byte[] raw = MemoryMarshal.AsBytes(one.AsSpan()).ToArray();
            if (bytes.Count + raw.Length > max) throw new OverflowException("Writing past the end of the buffer");
            bytes.AddRange(raw);
        }

        public void Dispose() { }
    }

    public partial struct FastBufferReader : IDisposable
    {
        readonly byte[] bytes;
        int position;

        public FastBufferReader(byte[] data) { bytes = data; position = 0; }
        public int Length => bytes.Length;
        public int Position => position;

        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            int size = Marshal.SizeOf<T>();
            if (typeof(T) == typeof(bool)) size = 1;
            if (position + size > bytes.Length) throw new OverflowException("Reading past the end of the buffer");
            value = MemoryMarshal.Read<T>(bytes.AsSpan(position, size));
            position += size;
        }

        public void Dispose() { }
    }

    public partial class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);
        readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();
        readonly NetworkManager manager;
        internal CustomMessagingManager(NetworkManager manager) { this.manager = manager; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;
        public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);

        /// <summary>
        /// Other ids only get a printed line and nothing is sent to them, unlike Netcode, which
        /// sends over its transport; networkDelivery is ignored in every case.
        /// </summary>
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            if (clientId == manager.LocalClientId) Deliver(clientId, messageName, messageStream.ToArray());
            else Console.WriteLine($"[net] -> {clientId} {messageName} {messageStream.Length} bytes");
        }

        public void SendNamedMessage(string messageName, IReadOnlyList<ulong> clientIds, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            foreach (ulong id in clientIds) SendNamedMessage(messageName, id, messageStream, networkDelivery);
        }

        // Hands the local handler a message as if sent by peer `from` (the host's `recv`).
        public bool Deliver(ulong from, string messageName, byte[] payload)
        {
            if (!handlers.TryGetValue(messageName, out var handler)) return false;
            handler(from, new FastBufferReader(payload));
            return true;
        }
    }
}
