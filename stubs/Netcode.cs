// Stand-in for Unity Netcode for GameObjects and Unity.Collections, as src/ and the example call them:
// a NetworkManager that runs alone, as host or as client, and carries named messages between processes
// over TCP (each message: name, then payload). Messages are handed to their handlers in the frame loop.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public sealed class FastBufferWriter : IDisposable
    {
        readonly MemoryStream buffer = new MemoryStream();
        readonly BinaryWriter writer;
        /// <summary>
        /// size, allocator and maxSize are ignored, so this writer grows without bound, whereas
        /// Netcode's writer is held to its capacity and fails a write that does not fit.
        /// </summary>
        public FastBufferWriter(int size, Unity.Collections.Allocator allocator, int maxSize = -1) { writer = new BinaryWriter(buffer); }
        /// <summary>
        /// oneByteChars is ignored: BinaryWriter writes the string length-prefixed in UTF-8 either
        /// way.
        /// </summary>
        public void WriteValueSafe(string s, bool oneByteChars = false) => writer.Write(s);
        internal byte[] ToArray() { writer.Flush(); return buffer.ToArray(); }
        public void Dispose() => writer.Dispose();
    }

    public sealed class FastBufferReader
    {
        readonly BinaryReader reader;
        internal FastBufferReader(byte[] data) { reader = new BinaryReader(new MemoryStream(data)); }
        public void ReadValueSafe(out string s, bool oneByteChars = false) => s = reader.ReadString();
    }

    public sealed class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);
        internal readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();
        readonly NetworkManager manager;
        internal CustomMessagingManager(NetworkManager owner) { manager = owner; }
        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;
        /// <summary>
        /// networkDelivery is ignored here; every message goes over the one TCP stream to the peer,
        /// in order.
        /// </summary>
        public void SendNamedMessage(string name, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced) =>
            manager.Send(clientId, name, messageStream.ToArray());
    }

    public class NetworkBehaviour : MonoBehaviour { }

    public sealed class NetworkObject : MonoBehaviour
    {
        public bool IsSpawned { get; private set; }
        /// <summary>
        /// Only sets the flag, with none of Netcode's checks that this process is a listening
        /// server.
        /// </summary>
        public void Spawn(bool destroyWithScene = false) => IsSpawned = true;
    }

    public sealed class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        sealed class Peer { public ulong id; public TcpClient socket; public BinaryWriter writer; }
        readonly ConcurrentQueue<(ulong sender, string name, byte[] data)> inbox = new ConcurrentQueue<(ulong, string, byte[])>();
        readonly ConcurrentDictionary<ulong, Peer> peers = new ConcurrentDictionary<ulong, Peer>();
        TcpListener listener;
        long nextClient;
        public static NetworkManager Singleton { get; private set; }
        public bool IsServer { get; private set; }
        public ulong LocalClientId { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public IReadOnlyList<ulong> ConnectedClientsIds =>
            IsServer ? new[] { ServerClientId }.Concat(peers.Keys.OrderBy(k => k)).ToList() : new List<ulong> { LocalClientId };

        void Awake() => Singleton = this;
        void OnDestroy() { Shutdown(); if (Singleton == this) Singleton = null; }

        /// <summary>Starts as host; with a port, clients on loopback can join it.</summary>
        public bool StartHost(int port = 0)
        {
            IsServer = true; LocalClientId = ServerClientId;
            CustomMessagingManager = new CustomMessagingManager(this);
            if (port == 0) return true;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
            return true;
        }

        public bool StartClient(string address, int port)
        {
            TcpClient socket = new TcpClient(address, port) { NoDelay = true };
            LocalClientId = new BinaryReader(socket.GetStream()).ReadUInt64();
            CustomMessagingManager = new CustomMessagingManager(this);
            Connect(ServerClientId, socket);
            return true;
        }

        public void Shutdown()
        {
            listener?.Stop(); listener = null;
            foreach (Peer peer in peers.Values) peer.socket.Close();
            peers.Clear();
        }

        void Accept()
        {
            try
            {
                while (listener != null)
                {
                    TcpClient socket = listener.AcceptTcpClient();
                    socket.NoDelay = true;
                    ulong id = (ulong)Interlocked.Increment(ref nextClient);
                    new BinaryWriter(socket.GetStream()).Write(id);
                    Connect(id, socket);
                }
            }
            catch (Exception) { }
        }

        void Connect(ulong id, TcpClient socket)
        {
            Peer peer = new Peer { id = id, socket = socket, writer = new BinaryWriter(socket.GetStream()) };
            peers[id] = peer;
            new Thread(() =>
            {
                BinaryReader reader = new BinaryReader(socket.GetStream());
                try { while (true) inbox.Enqueue((id, reader.ReadString(), reader.ReadBytes(reader.ReadInt32()))); }
                catch (Exception) { peers.TryRemove(id, out _); Debug.Log("[Netcode] client " + id + " disconnected"); }
            }) { IsBackground = true }.Start();
        }

        internal void Send(ulong clientId, string name, byte[] data)
        {
            if (!peers.TryGetValue(clientId, out Peer peer)) return;
            lock (peer)
            {
                try { peer.writer.Write(name); peer.writer.Write(data.Length); peer.writer.Write(data); peer.writer.Flush(); }
                catch (IOException) { peers.TryRemove(clientId, out _); }
            }
        }

        void Update()
        {
            while (inbox.TryDequeue(out var message))
                if (CustomMessagingManager != null && CustomMessagingManager.handlers.TryGetValue(message.name, out var handler))
                    handler(message.sender, new FastBufferReader(message.data));
        }
    }
}
