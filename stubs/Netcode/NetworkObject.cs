// Stand-in for Netcode for GameObjects' NetworkObject, NetworkObjectReference and
// NetworkBehaviour. Spawn and Despawn run on the host and are replicated to every client; the
// game's ServerRpc and ClientRpc methods go over the transport through SendServerRpc and
// SendClientRpc.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkObject : MonoBehaviour
    {
        public uint GlobalObjectIdHash;
        [NonSerialized] ulong id;
        [NonSerialized] internal ulong Owner;
        [NonSerialized] bool spawned;
        [NonSerialized] internal bool IsSceneObject;

        public ulong NetworkObjectId => id;
        public ulong OwnerClientId => Owner;
        public bool IsSpawned => spawned;
        public bool IsOwner => NetworkManager.Singleton && Owner == NetworkManager.Singleton.LocalClientId;

        internal void Register(ulong networkId, ulong owner, bool scene)
        {
            id = networkId; Owner = owner; spawned = true; IsSceneObject = scene;
            NetworkManager.Singleton.SpawnManager.SpawnedObjects[id] = this;
        }

        internal void Unregister(bool destroy)
        {
            spawned = false;
            NetworkManager.Singleton.SpawnManager.SpawnedObjects.Remove(id);
            if (destroy) Destroy(gameObject);
        }

        public void Spawn()
        {
            var manager = NetworkManager.Singleton;
            // Netcode throws its own NotServerException and SpawnStateException for these two
            // cases, while here both are InvalidOperationException.
            if (!manager.IsServer) throw new InvalidOperationException("Only the server can spawn NetworkObjects");
            if (spawned) throw new InvalidOperationException("Object is already spawned");
            // No OnNetworkSpawn runs on the object's NetworkBehaviours here, unlike Netcode, which
            // calls it on every peer that spawns the object.
            Register(manager.NextObjectId(), NetworkManager.ServerClientId, false);
            manager.SendToClients(NetworkManager.SpawnFrame(this));
        }

        public void Despawn(bool destroy = true)
        {
            var manager = NetworkManager.Singleton;
            if (!manager.IsServer) throw new InvalidOperationException("Only the server can despawn NetworkObjects");
            if (!spawned) return;
            ulong networkId = id;
            // No OnNetworkDespawn runs here, while Netcode calls it on the object's
            // NetworkBehaviours when it despawns.
            Unregister(destroy);
            manager.SendToClients(NetworkManager.Frame(NetworkManager.Kind.Despawn, writer => { writer.Write(networkId); writer.Write(destroy); }));
        }

        public void ChangeOwnership(ulong newOwnerClientId)
        {
            var manager = NetworkManager.Singleton;
            if (!manager.IsServer) throw new InvalidOperationException("Only the server can change ownership");
            // Ownership changes here run no OnGainedOwnership or OnLostOwnership callbacks, which
            // Netcode raises on the object's NetworkBehaviours.
            Owner = newOwnerClientId;
            manager.SendToClients(NetworkManager.Frame(NetworkManager.Kind.Owner, writer => { writer.Write(id); writer.Write(newOwnerClientId); }));
        }
    }

    public struct NetworkObjectReference
    {
        public ulong NetworkObjectId;

        public NetworkObjectReference(NetworkObject networkObject) { NetworkObjectId = networkObject.NetworkObjectId; }

        public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null)
        {
            var manager = networkManager ?? NetworkManager.Singleton;
            networkObject = null;
            return manager && manager.SpawnManager.SpawnedObjects.TryGetValue(NetworkObjectId, out networkObject) && networkObject;
        }

        public static implicit operator NetworkObjectReference(NetworkObject networkObject) => new NetworkObjectReference(networkObject);
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        [NonSerialized] string running;

        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();
        public ulong NetworkObjectId => NetworkObject.NetworkObjectId;
        public ulong OwnerClientId => NetworkObject.OwnerClientId;
        public bool IsOwner => NetworkObject && NetworkObject.IsOwner;
        public bool IsServer => NetworkManager && NetworkManager.IsServer;

        /// <summary>
        /// Stand-in only. A ServerRpc method starts with <c>if (SendServerRpc(args)) return;</c>: a
        /// client sends the call to the host, where the body runs when it arrives; on the host the
        /// body runs at once.
        /// </summary>
        protected bool SendServerRpc(object[] args, [CallerMemberName] string method = null)
        {
            // No ownership check is made, while Netcode's ServerRpc by default rejects a call from
            // a client that does not own the object.
            if (Arrived(method) || IsServer) return false;
            NetworkManager.SendFrame(NetworkManager.ServerClientId, Frame(args, method));
            return true;
        }

        /// <summary>
        /// Stand-in only. A ClientRpc method starts with <c>if (SendClientRpc(args)) return;</c>: the
        /// host sends the call to every client and runs the body itself at once; each client runs
        /// it when the call arrives.
        /// </summary>
        protected bool SendClientRpc(object[] args, [CallerMemberName] string method = null)
        {
            if (Arrived(method)) return false;
            if (!IsServer) throw new InvalidOperationException("Only the server can invoke a ClientRpc");
            NetworkManager.SendToClients(Frame(args, method));
            return false;
        }

        bool Arrived(string method)
        {
            if (running != method) return false;
            running = null;
            return true;
        }

        byte[] Frame(object[] args, string method) => NetworkManager.Frame(NetworkManager.Kind.Rpc, writer =>
        {
            writer.Write(NetworkObjectId); writer.Write(GetType().FullName); writer.Write(method);
            foreach (var arg in args) Write(writer, arg);
        });

        internal static void Receive(NetworkManager manager, BinaryReader reader)
        {
            ulong id = reader.ReadUInt64();
            string type = reader.ReadString(), method = reader.ReadString();
            if (!manager.SpawnManager.SpawnedObjects.TryGetValue(id, out var target) || !target) return;
            var behaviour = target.GetComponentsInChildren<NetworkBehaviour>(true).First(candidate => candidate.GetType().FullName == type);
            var info = behaviour.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            var args = info.GetParameters().Select(parameter => Read(reader, parameter.ParameterType)).ToArray();
            behaviour.running = method;
            try { info.Invoke(behaviour, args); }
            finally { behaviour.running = null; }
        }

        static void Write(BinaryWriter writer, object arg)
        {
            switch (arg)
            {
                case bool value: writer.Write(value); break;
                case int value: writer.Write(value); break;
                case ulong value: writer.Write(value); break;
                case float value: writer.Write(value); break;
                case string value: writer.Write(value); break;
                case Vector3 value: writer.Write(value.x); writer.Write(value.y); writer.Write(value.z); break;
                case NetworkObjectReference value: writer.Write(value.NetworkObjectId); break;
                case int[] values: writer.Write(values.Length); foreach (var value in values) writer.Write(value); break;
                case ulong[] values: writer.Write(values.Length); foreach (var value in values) writer.Write(value); break;
                // Only the types listed here can be RPC arguments, while Netcode also serializes
                // other unmanaged types and INetworkSerializable ones.
                default: throw new NotSupportedException("RPC argument of type " + arg?.GetType());
            }
        }

        static object Read(BinaryReader reader, Type type)
        {
            if (type == typeof(bool)) return reader.ReadBoolean();
            if (type == typeof(int)) return reader.ReadInt32();
            if (type == typeof(ulong)) return reader.ReadUInt64();
            if (type == typeof(float)) return reader.ReadSingle();
            if (type == typeof(string)) return reader.ReadString();
            if (type == typeof(Vector3)) return new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            if (type == typeof(NetworkObjectReference)) return new NetworkObjectReference { NetworkObjectId = reader.ReadUInt64() };
            if (type == typeof(int[])) return Enumerable.Range(0, reader.ReadInt32()).Select(_ => reader.ReadInt32()).ToArray();
            if (type == typeof(ulong[])) return Enumerable.Range(0, reader.ReadInt32()).Select(_ => reader.ReadUInt64()).ToArray();
            throw new NotSupportedException("RPC argument of type " + type);
        }
    }
}
