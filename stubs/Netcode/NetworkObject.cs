// Stand-in for Unity Netcode for GameObjects (NetworkObject, NetworkObjectReference): plain working replacement, not Unity's code.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    /// <summary>
    /// A networked object. Spawn gives it the next id (from 1) and lists it so references resolve;
    /// the list is per process, shared by the host and client sides.
    /// </summary>
    public class NetworkObject : MonoBehaviour
    {
        private static readonly Dictionary<ulong, NetworkObject> Spawned = new Dictionary<ulong, NetworkObject>();
        private static ulong _nextId = 1;

        public ulong NetworkObjectId { get; private set; }
        public ulong OwnerClientId { get; private set; }
        public bool IsSpawned { get; private set; }
        public bool IsOwner => NetworkManager.Singleton != null && OwnerClientId == NetworkManager.Singleton.LocalClientId;

        public void Spawn(bool destroyWithScene = false)
        {
            if (IsSpawned) return;
            NetworkObjectId = _nextId++;
            IsSpawned = true;
            Spawned[NetworkObjectId] = this;
        }

        /// <summary>Only the server changes ownership; elsewhere this does nothing.</summary>
        public void ChangeOwnership(ulong newOwnerClientId)
        {
            if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer)
                OwnerClientId = newOwnerClientId;
        }

        /// <summary>Stand-in: the owner that the server's spawn message replicates to a client's copy.</summary>
        public void StandInReplicateOwner(ulong ownerClientId) => OwnerClientId = ownerClientId;

        /// <summary>Stand-in: forgets every spawned object and restarts ids at 1 (for tests).</summary>
        public static void ResetIds()
        {
            Spawned.Clear();
            _nextId = 1;
        }

        internal static bool TryFind(ulong id, out NetworkObject networkObject) => Spawned.TryGetValue(id, out networkObject);

        private void OnDestroy()
        {
            if (IsSpawned) Spawned.Remove(NetworkObjectId);
        }
    }

    /// <summary>A reference to a spawned NetworkObject, by id.</summary>
    public struct NetworkObjectReference
    {
        public ulong NetworkObjectId { get; }

        public NetworkObjectReference(NetworkObject networkObject)
        {
            if (networkObject == null) throw new ArgumentNullException(nameof(networkObject));
            if (!networkObject.IsSpawned) throw new ArgumentException("NetworkObjectReference can only be created from spawned NetworkObjects.");
            NetworkObjectId = networkObject.NetworkObjectId;
        }

        public NetworkObjectReference(GameObject gameObject)
            : this(gameObject != null ? gameObject.GetComponent<NetworkObject>() : throw new ArgumentNullException(nameof(gameObject)))
        {
        }

        /// <summary>Finds the spawned object with this id; false when none is spawned.</summary>
        public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null)
        {
            NetworkObject.TryFind(NetworkObjectId, out networkObject);
            return networkObject != null;
        }

        public static implicit operator NetworkObjectReference(NetworkObject networkObject) => new NetworkObjectReference(networkObject);
        public static implicit operator NetworkObjectReference(GameObject gameObject) => new NetworkObjectReference(gameObject);
    }
}
