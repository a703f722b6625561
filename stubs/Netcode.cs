// Stand-in for the game's netcode, which only the game install ships. It holds just the members that
// the plugin and its tests call. Every messaging manager lives in this one process: a message sent to
// all is handed, as its written bytes, to the handler of that name on every other manager.
using System;
using System.Collections.Generic;
using Unity.Collections;

namespace Unity.Collections
{
    public enum Allocator { Temp }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable }

    public sealed class NetworkManager
    {
        public static NetworkManager Singleton { get; set; }

        public bool IsListening { get; set; }
        public bool IsServer { get; set; }
        public List<ulong> ConnectedClientsIds { get; } = new List<ulong>();
        public CustomMessagingManager CustomMessagingManager { get; set; }
    }

    public sealed class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private static readonly List<CustomMessagingManager> Managers = new List<CustomMessagingManager>();
        private readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new Dictionary<string, HandleNamedMessageDelegate>();
        private readonly ulong _localClientId;

        public CustomMessagingManager(ulong localClientId)
        {
            _localClientId = localClientId;
            Managers.Add(this);
        }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => _handlers[name] = callback;

        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream, NetworkDelivery networkDelivery)
        {
            byte[] payload = messageStream.ToArray();
            foreach (var other in Managers.ToArray())
            {
                if (other != this && other._handlers.TryGetValue(messageName, out var handler))
                    handler(_localClientId, new FastBufferReader(payload));
            }
        }
    }

    // A class, not a struct, so the bytes written inside a using block are the ones that get sent.
    public sealed class FastBufferWriter : IDisposable
    {
        private byte[] _buffer;
        private int _length;

        public FastBufferWriter(int size, Allocator allocator)
        {
            _buffer = new byte[size];
        }

        public void WriteValueSafe(float value)
        {
            if (_buffer == null) throw new ObjectDisposedException(nameof(FastBufferWriter));
            if (_length + sizeof(float) > _buffer.Length) throw new OverflowException("Writing past the end of the buffer.");
            BitConverter.TryWriteBytes(_buffer.AsSpan(_length), value);
            _length += sizeof(float);
        }

        internal byte[] ToArray() => _buffer.AsSpan(0, _length).ToArray();

        public void Dispose() => _buffer = null;
    }

    public sealed class FastBufferReader
    {
        private readonly byte[] _buffer;
        private int _position;

        internal FastBufferReader(byte[] buffer)
        {
            _buffer = buffer;
        }

        public void ReadValueSafe(out float value)
        {
            if (_position + sizeof(float) > _buffer.Length) throw new OverflowException("Reading past the end of the buffer.");
            value = BitConverter.ToSingle(_buffer, _position);
            _position += sizeof(float);
        }
    }
}
