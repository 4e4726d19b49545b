// Stand-in for Unity Netcode for GameObjects (CustomMessagingManager, NetworkDelivery): plain working replacement, not Unity's code.
using System.Collections.Generic;
using System.Linq;

namespace Unity.Netcode
{
    public enum NetworkDelivery
    {
        Unreliable,
        UnreliableSequenced,
        Reliable,
        ReliableSequenced,
        ReliableFragmentedSequenced
    }

    /// <summary>
    /// Named messages. Handlers are kept by name; what is sent is recorded in Sent (nothing travels);
    /// Deliver plays a message arriving from a sender.
    /// </summary>
    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        /// <summary>Stand-in: one sent message. Targets are client ids; Data is a copy of the writer's bytes.</summary>
        public sealed class SentMessage
        {
            public string Name { get; }
            public IReadOnlyList<ulong> Targets { get; }
            public byte[] Data { get; }

            internal SentMessage(string name, IReadOnlyList<ulong> targets, byte[] data)
            {
                Name = name;
                Targets = targets;
                Data = data;
            }
        }

        private readonly NetworkManager _owner;
        private readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        /// <summary>Stand-in: every message sent through this manager, in order.</summary>
        public List<SentMessage> Sent { get; } = new List<SentMessage>();

        internal CustomMessagingManager(NetworkManager owner)
        {
            _owner = owner;
        }

        /// <summary>Registering a name again replaces its handler.</summary>
        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => _handlers[name] = callback;

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
            => Sent.Add(new SentMessage(messageName, new[] { clientId }, messageStream.ToArray()));

        /// <summary>Goes to every connected client except this machine.</summary>
        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
            => Sent.Add(new SentMessage(messageName, _owner.ConnectedClientsIds.Where(id => id != _owner.LocalClientId).ToArray(), messageStream.ToArray()));

        /// <summary>Stand-in: runs the handler for the name as if the bytes came from the sender; false when none is registered.</summary>
        public bool Deliver(string name, ulong senderClientId, byte[] data)
        {
            if (!_handlers.TryGetValue(name, out var handler)) return false;
            handler(senderClientId, new FastBufferReader(data));
            return true;
        }
    }
}
