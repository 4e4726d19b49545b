// Stand-in for Unity Netcode for GameObjects (NetworkManager): plain working replacement, not Unity's code.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    /// <summary>
    /// The session's network role. Host and client sides meet in one process: the stand-in-only
    /// StartHost/StartClient pick the role, AddClient/RemoveClient play joins and leaves on the
    /// host, and CustomMessagingManager.Deliver plays an incoming message.
    /// </summary>
    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        public static NetworkManager Singleton { get; private set; }

        private readonly List<ulong> _connected = new List<ulong>();

        public bool IsServer { get; private set; }
        public bool IsHost { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsListening { get; private set; }
        public ulong LocalClientId { get; private set; }
        /// <summary>On the host: every connected client, its own id 0 included. On a client: [0, own id].</summary>
        public IReadOnlyList<ulong> ConnectedClientsIds => _connected;
        /// <summary>Made fresh by StartHost/StartClient; null before and after a session.</summary>
        public CustomMessagingManager CustomMessagingManager { get; private set; }

        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;

        private void Awake()
        {
            Singleton = this;
        }

        private void OnDestroy()
        {
            if (Singleton == this) Singleton = null;
        }

        /// <summary>Stand-in: starts as host (server and client, id 0) and raises OnClientConnectedCallback(0) as Netcode does.</summary>
        public bool StartHost()
        {
            Begin(true, ServerClientId);
            _connected.Add(ServerClientId);
            OnClientConnectedCallback?.Invoke(ServerClientId);
            return true;
        }

        /// <summary>Stand-in: starts as a client with the given id, connected to the host, and raises OnClientConnectedCallback(own id).</summary>
        public bool StartClient(ulong localClientId)
        {
            Begin(false, localClientId);
            _connected.Add(ServerClientId);
            _connected.Add(localClientId);
            OnClientConnectedCallback?.Invoke(localClientId);
            return true;
        }

        /// <summary>Stand-in, host side: a client joins.</summary>
        public void AddClient(ulong clientId)
        {
            if (_connected.Contains(clientId)) return;
            _connected.Add(clientId);
            OnClientConnectedCallback?.Invoke(clientId);
        }

        /// <summary>Stand-in, host side: a client leaves.</summary>
        public void RemoveClient(ulong clientId)
        {
            if (!_connected.Remove(clientId)) return;
            OnClientDisconnectCallback?.Invoke(clientId);
        }

        private void Begin(bool host, ulong localClientId)
        {
            IsServer = IsHost = host;
            IsClient = true;
            IsListening = true;
            LocalClientId = localClientId;
            _connected.Clear();
            CustomMessagingManager = new CustomMessagingManager(this);
        }
    }
}
