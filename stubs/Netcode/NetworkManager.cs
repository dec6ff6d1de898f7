// Stand-in for Netcode for GameObjects' NetworkManager, connection handling, named messages and
// spawn replication. Peers talk only through Transport: each frame is a byte[] handed to the
// peer with the target client id and handled at that peer's next frame step.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Unity.Netcode
{
    /// <summary>
    /// Stand-in only: this game instance's link to the others, wired by whoever starts the peers.
    /// </summary>
    public static class Transport
    {
        public static ulong LocalId;
        public static Action<ulong, byte[]> Send;
        internal static Queue<(ulong sender, byte[] frame)> Inbox = new Queue<(ulong, byte[])>();

        public static void Receive(ulong sender, byte[] frame) => Inbox.Enqueue((sender, frame));
    }

    /// <summary>
    /// Empty here, whereas Netcode's NetworkClient carries the client id, the player object and the
    /// owned objects.
    /// </summary>
    public class NetworkClient { }

    public class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        internal readonly Dictionary<string, HandleNamedMessageDelegate> Handlers = new Dictionary<string, HandleNamedMessageDelegate>();
        readonly NetworkManager manager;

        internal CustomMessagingManager(NetworkManager owner) { manager = owner; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => Handlers[name] = callback;
        public void UnregisterNamedMessageHandler(string name) => Handlers.Remove(name);

        /// <summary>
        /// The delivery argument is ignored and every frame takes the same path, while Netcode
        /// picks the transport channel from it.
        /// </summary>
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced) =>
            manager.SendFrame(clientId, NetworkManager.Frame(NetworkManager.Kind.Named, writer => { writer.Write(messageName); var payload = messageStream.ToArray(); writer.Write(payload.Length); writer.Write(payload); }));
    }

    public class NetworkManager : MonoBehaviour
    {
        internal enum Kind : byte { Connect = 1, Approve, Leave, Named, Spawn, Despawn, Owner, Rpc }

        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; private set; }
        public bool IsServer { get; private set; }
        public bool IsListening { get; private set; }
        public bool IsConnectedClient { get; private set; }
        public ulong LocalClientId { get; private set; }
        public Dictionary<ulong, NetworkClient> ConnectedClients { get; } = new Dictionary<ulong, NetworkClient>();
        public IReadOnlyList<ulong> ConnectedClientsIds => ConnectedClients.Keys.ToList();
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public NetworkSpawnManager SpawnManager { get; private set; }
        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;
        readonly List<GameObject> prefabs = new List<GameObject>();
        ulong nextObjectId = 1000;

        void Awake()
        {
            Singleton = this;
            EngineLoop.BeforeUpdate += Deliver;
        }

        public void AddNetworkPrefab(GameObject prefab) => prefabs.Add(prefab);

        void Begin(ulong localId)
        {
            LocalClientId = localId;
            IsListening = true;
            CustomMessagingManager = new CustomMessagingManager(this);
            SpawnManager = new NetworkSpawnManager();
        }

        public bool StartHost()
        {
            Begin(ServerClientId);
            IsServer = IsConnectedClient = true;
            ConnectedClients[ServerClientId] = new NetworkClient();
            OnClientConnectedCallback?.Invoke(ServerClientId);
            // Always true here, while Netcode returns false when starting fails.
            return true;
        }

        public bool StartClient()
        {
            // The local id is taken from Transport.LocalId at once, while in Netcode the server
            // assigns the client's id when it approves the connection.
            Begin(Transport.LocalId);
            SendFrame(ServerClientId, Frame(Kind.Connect, writer => { }));
            // Always true here, whether or not the host ever answers, while Netcode returns false
            // when the client cannot start.
            return true;
        }

        public void Shutdown()
        {
            if (!IsServer && IsConnectedClient) SendFrame(ServerClientId, Frame(Kind.Leave, writer => { }));
            IsListening = IsConnectedClient = false;
            OnClientDisconnectCallback?.Invoke(LocalClientId);
        }

        internal static byte[] Frame(Kind kind, Action<BinaryWriter> body)
        {
            using var stream = new MemoryStream();
            using var writer = new BinaryWriter(stream);
            writer.Write((byte)kind);
            body(writer);
            writer.Flush();
            return stream.ToArray();
        }

        internal void SendFrame(ulong target, byte[] frame)
        {
            if (IsListening) Transport.Send(target, frame);
        }

        /// <summary>
        /// Sends to every connected client other than the host itself.
        /// </summary>
        internal void SendToClients(byte[] frame)
        {
            foreach (var client in ConnectedClientsIds)
                if (client != LocalClientId) SendFrame(client, frame);
        }

        internal ulong NextObjectId() => nextObjectId++;

        internal static byte[] SpawnFrame(NetworkObject spawned)
        {
            var parent = spawned.transform.parent ? spawned.transform.parent.GetComponentInParent<NetworkObject>() : null;
            var position = spawned.transform.position;
            var rotation = spawned.transform.eulerAngles;
            return Frame(Kind.Spawn, writer =>
            {
                writer.Write(spawned.GlobalObjectIdHash); writer.Write(spawned.NetworkObjectId); writer.Write(spawned.OwnerClientId);
                writer.Write(parent ? parent.NetworkObjectId : 0UL); writer.Write(spawned.gameObject.activeSelf);
                foreach (var value in new[] { position.x, position.y, position.z, rotation.x, rotation.y, rotation.z }) writer.Write(value);
            });
        }

        void Deliver()
        {
            var frames = Transport.Inbox;
            Transport.Inbox = new Queue<(ulong, byte[])>();
            foreach (var (sender, frame) in frames)
            {
                if (!IsListening) return;
                try { Handle(sender, frame); }
                catch (Exception error) { EngineLoop.Print("[Error  : Netcode] " + (error.InnerException ?? error)); }
            }
        }

        void Handle(ulong sender, byte[] frame)
        {
            using var reader = new BinaryReader(new MemoryStream(frame));
            switch ((Kind)reader.ReadByte())
            {
                case Kind.Connect when IsServer:
                    ConnectedClients[sender] = new NetworkClient();
                    SendFrame(sender, Frame(Kind.Approve, writer => { }));
                    foreach (var spawned in SpawnManager.SpawnedObjects.Values.Where(spawned => spawned && !spawned.IsSceneObject).OrderBy(spawned => spawned.NetworkObjectId).ToArray())
                        SendFrame(sender, SpawnFrame(spawned));
                    OnClientConnectedCallback?.Invoke(sender);
                    break;
                case Kind.Approve:
                    IsConnectedClient = true;
                    OnClientConnectedCallback?.Invoke(LocalClientId);
                    break;
                case Kind.Leave when IsServer:
                    if (!ConnectedClients.Remove(sender)) break;
                    // The leaver's objects pass to the host here. Netcode by default despawns and
                    // destroys objects owned by a leaving client, and gives them to the server
                    // only when they are marked DontDestroyWithOwner.
                    foreach (var owned in SpawnManager.SpawnedObjects.Values.Where(owned => owned && owned.OwnerClientId == sender && !owned.IsSceneObject).ToArray())
                        owned.ChangeOwnership(ServerClientId);
                    OnClientDisconnectCallback?.Invoke(sender);
                    break;
                case Kind.Named:
                    var name = reader.ReadString();
                    var payload = reader.ReadBytes(reader.ReadInt32());
                    if (CustomMessagingManager.Handlers.TryGetValue(name, out var handler)) handler(sender, new FastBufferReader(payload));
                    break;
                case Kind.Spawn when !IsServer:
                    ReceiveSpawn(reader);
                    break;
                case Kind.Despawn when !IsServer:
                    if (SpawnManager.SpawnedObjects.TryGetValue(reader.ReadUInt64(), out var despawned)) despawned.Unregister(reader.ReadBoolean());
                    break;
                case Kind.Owner when !IsServer:
                    if (SpawnManager.SpawnedObjects.TryGetValue(reader.ReadUInt64(), out var transferred)) transferred.Owner = reader.ReadUInt64();
                    break;
                case Kind.Rpc:
                    NetworkBehaviour.Receive(this, reader);
                    break;
            }
        }

        void ReceiveSpawn(BinaryReader reader)
        {
            uint hash = reader.ReadUInt32();
            ulong id = reader.ReadUInt64(), owner = reader.ReadUInt64(), parentId = reader.ReadUInt64();
            bool active = reader.ReadBoolean();
            var position = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            var rotation = Quaternion.Euler(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            var prefab = prefabs.FirstOrDefault(candidate => candidate && candidate.GetComponent<NetworkObject>().GlobalObjectIdHash == hash);
            if (!prefab) { EngineLoop.Print($"[Error  : Netcode] Failed to create object locally. [globalObjectIdHash={hash}]. NetworkPrefab could not be found."); return; }
            var parent = SpawnManager.SpawnedObjects.TryGetValue(parentId, out var parentObject) ? parentObject.transform : null;
            var instance = Instantiate(prefab, position, rotation, parent);
            instance.GetComponent<NetworkObject>().Register(id, owner, false);
            instance.SetActive(active);
        }
    }
}
