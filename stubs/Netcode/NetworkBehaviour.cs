// Stand-in for Unity Netcode for GameObjects (NetworkBehaviour): plain working replacement, not Unity's code.
using UnityEngine;

namespace Unity.Netcode
{
    /// <summary>A component of a networked object; the state comes from its NetworkObject and the NetworkManager.</summary>
    public abstract class NetworkBehaviour : MonoBehaviour
    {
        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();

        public ulong NetworkObjectId { get { var o = NetworkObject; return o != null ? o.NetworkObjectId : 0; } }
        public ulong OwnerClientId { get { var o = NetworkObject; return o != null ? o.OwnerClientId : 0; } }
        public bool IsOwner { get { var o = NetworkObject; return o != null && o.IsOwner; } }
        public bool IsSpawned { get { var o = NetworkObject; return o != null && o.IsSpawned; } }
        public bool IsServer => NetworkManager != null && NetworkManager.IsServer;
        public bool IsHost => NetworkManager != null && NetworkManager.IsHost;
        public bool IsClient => NetworkManager != null && NetworkManager.IsClient;
    }
}
