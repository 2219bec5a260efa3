// Stand-in for Unity Netcode for GameObjects, Unity.Collections and Unity.Profiling (can't be had
// here): only the members the plug-in calls. Every NetworkManager made in this process joins one
// lobby; a named message really carries its bytes from the sender's writer to the handler that
// the target client registered, at the end of the frame it was sent in.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Temp }
}

namespace Unity.Profiling
{
    /// <summary>Only the namespace is named by the plug-in.</summary>
    public struct ProfilerMarker { }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { Reliable }

    public sealed class NetworkObject : MonoBehaviour { }

    public class NetworkManager
    {
        public const ulong ServerClientId = 0;
        internal static readonly List<NetworkManager> Lobby = new List<NetworkManager>();

        /// <summary>The local game's manager; a host sets it.</summary>
        public static NetworkManager Singleton { get; set; }

        /// <summary>Joins the lobby as the server (client id 0) or as a client with the given id.</summary>
        public NetworkManager(ulong localClientId)
        {
            LocalClientId = localClientId;
            CustomMessagingManager = new CustomMessagingManager(this);
            Lobby.Add(this);
        }

        public ulong LocalClientId { get; }
        public bool IsServer => LocalClientId == ServerClientId;
        public bool IsListening => Lobby.Contains(this);
        public CustomMessagingManager CustomMessagingManager { get; }
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly NetworkManager _owner;
        private readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager owner) { _owner = owner; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) { _handlers[name] = callback; }

        public void UnregisterNamedMessageHandler(string name) { _handlers.Remove(name); }

        public void SendNamedMessage(string name, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery)
        {
            if (!_owner.IsListening) throw new InvalidOperationException("not connected");
            byte[] bytes = messageStream.ToArray();
            ulong sender = _owner.LocalClientId;
            Engine.Later(Time.time, () =>
            {
                foreach (NetworkManager nm in NetworkManager.Lobby.ToArray())
                {
                    if (nm.LocalClientId == clientId && nm.CustomMessagingManager._handlers.TryGetValue(name, out var h))
                        h(sender, new FastBufferReader(bytes));
                }
            });
        }
    }

    /// <summary>A fixed-size byte buffer; copies share it, as the real writer's copies share its handle.</summary>
    public struct FastBufferWriter : IDisposable
    {
        private readonly byte[] _buffer;
        private readonly int[] _length;

        public FastBufferWriter(int size, Allocator allocator)
        {
            _buffer = new byte[size];
            _length = new int[1];
        }

        public void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            int size = Unsafe.SizeOf<T>();
            if (_length[0] + size > _buffer.Length) throw new OverflowException("Writing past the end of the buffer");
            MemoryMarshal.Write(_buffer.AsSpan(_length[0], size), in value);
            _length[0] += size;
        }

        public byte[] ToArray() => _buffer.AsSpan(0, _length[0]).ToArray();

        public void Dispose() { }
    }

    /// <summary>Reads a received message in order; copies share the read position.</summary>
    public struct FastBufferReader
    {
        private readonly byte[] _buffer;
        private readonly int[] _position;

        public FastBufferReader(byte[] buffer)
        {
            _buffer = buffer;
            _position = new int[1];
        }

        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            int size = Unsafe.SizeOf<T>();
            if (_position[0] + size > _buffer.Length) throw new OverflowException("Reading past the end of the buffer");
            value = MemoryMarshal.Read<T>(_buffer.AsSpan(_position[0], size));
            _position[0] += size;
        }
    }
}
