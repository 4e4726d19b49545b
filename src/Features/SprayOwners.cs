/*
 * Keeps a table of spray colour choices keyed by client id and syncs it over Netcode named
 * messages. Register needs a NetworkManager with a messaging manager: the host listens for
 * SprayMine from clients, and clients listen for SprayWho relays. A client sends its own Choice to
 * the host; the host records it under the sender's id and relays the whole table to all clients,
 * one message per entry carrying the player id then the Choice. SprayColor.ApplyForHolder reads
 * the table through TryGet.
 */
using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace SimpleOptimize.Features
{
    /// <summary>
    /// Per-player spray colours in co-op.
    ///
    /// Each client sends its choice to the host; the host keeps the table and
    /// relays every entry to all clients, so a can can be coloured by the
    /// choice of whoever holds it.
    /// </summary>
    internal static class SprayOwners
    {
        internal readonly struct Choice
        {
            /// <summary>
            /// 0 off, 1 palette, 2 custom, as Mine maps the config words.
            /// </summary>
            internal readonly byte Mode;
            internal readonly int Index;
            /// <summary>
            /// Only RGB travels over the wire; alpha is dropped.
            /// </summary>
            internal readonly Color Colour;

            internal Choice(byte mode, int index, Color colour)
            {
                Mode = mode;
                Index = index;
                Colour = colour;
            }
        }

        // client id -> their colour choice.
        private static readonly Dictionary<ulong, Choice> _byPlayer = new Dictionary<ulong, Choice>();

        internal static int Known { get { return _byPlayer.Count; } }

        /// <summary>
        /// Clears every known choice, the local one included, until Register or SendMine records it
        /// again.
        /// </summary>
        internal static void Reset() { _byPlayer.Clear(); }

        internal static bool TryGet(ulong clientId, out Choice choice)
        {
            return _byPlayer.TryGetValue(clientId, out choice);
        }

        internal static void Remember(ulong clientId, Choice choice)
        {
            _byPlayer[clientId] = choice;
            // Logs the colour as hex by scaling each channel by 255 and truncating, the same
            // conversion Write uses.
            Plugin.Logger.LogInfo("[Spray] player " + clientId + ": mode " + choice.Mode
                + ", index " + choice.Index + ", "
                + "#"
                + ((byte)(choice.Colour.r * 255f)).ToString("X2")
                + ((byte)(choice.Colour.g * 255f)).ToString("X2")
                + ((byte)(choice.Colour.b * 255f)).ToString("X2") + ".");
        }

        // ---- transport ------------------------------------------------------
        internal const string SprayMineMsg = "SimpleSuite.SprayMine";
        /// <summary>
        /// Handlers are registered by name, so both names must be identical on host and clients.
        /// </summary>
        internal const string SprayWhoMsg = "SimpleSuite.SprayWho";

        internal static Choice Mine()
        {
            byte mode;
            switch (ModConfig.SprayColorMode.Value?.ToLowerInvariant())
            {
                case "palette": mode = 1; break;
                case "custom": mode = 2; break;
                default: mode = 0; break;
            }
            // A null or blank hex leaves the colour white; the index is sent unclamped and clamped
            // by ApplyForHolder on each receiver.
            SprayColor.TryParseColor(ModConfig.SprayColorHex.Value, out Color c);
            return new Choice(mode, ModConfig.SprayColorIndex.Value, c);
        }

        internal static void Register()
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm?.CustomMessagingManager == null)
            {
                return;
            }
            // Each side registers only the handler for the message it receives.
            if (nm.IsHost)
            {
                nm.CustomMessagingManager.RegisterNamedMessageHandler(SprayMineMsg, OnMineFromClient);
            }
            else
            {
                nm.CustomMessagingManager.RegisterNamedMessageHandler(SprayWhoMsg, OnWho);
            }

            // The local choice is recorded before the first send, so cans can colour locally even
            // when sending fails or nobody else is connected.
            Remember(nm.LocalClientId, Mine());
            SendMine();
        }

        internal static void SendMine()
        {
            try
            {
                NetworkManager nm = NetworkManager.Singleton;
                if (nm?.CustomMessagingManager == null)
                {
                    return;
                }
                Choice mine = Mine();
                Remember(nm.LocalClientId, mine);

                // The host relays its own choice to everyone directly instead of messaging itself.
                if (nm.IsHost)
                {
                    BroadcastOne(nm.LocalClientId, mine);
                    return;
                }
                // The payload is 8 bytes: mode byte, int index and three colour bytes.
                using (FastBufferWriter w = new FastBufferWriter(16, Allocator.Temp))
                {
                    Write(w, mine);
                    nm.CustomMessagingManager.SendNamedMessage(SprayMineMsg, NetworkManager.ServerClientId, w,
                        NetworkDelivery.Reliable);
                }
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError("[SprayOwners.SendMine] " + e);
            }
        }

        // Host: re-announce the whole table so somebody who joined mid-round sees
        // everyone, not just whoever happens to move next.
        internal static void BroadcastAll()
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsHost)
            {
                return;
            }
            // Sends one message per table entry, the host's own included.
            foreach (KeyValuePair<ulong, Choice> kv in _byPlayer)
            {
                BroadcastOne(kv.Key, kv.Value);
            }
        }

        private static void OnMineFromClient(ulong sender, FastBufferReader reader)
        {
            try
            {
                Choice c = Read(reader);
                // Keyed by the transport's sender id rather than anything in the payload; the
                // whole table is then relayed, so a newcomer also receives everyone else's
                // entries.
                Remember(sender, c);
                BroadcastAll();
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError("[SprayOwners.OnMineFromClient] " + e);
            }
        }

        private static void OnWho(ulong sender, FastBufferReader reader)
        {
            try
            {
                // Read order mirrors BroadcastOne: the subject's ulong id first, then the Choice.
                reader.ReadValueSafe(out ulong who);
                Choice c = Read(reader);

                NetworkManager nm = NetworkManager.Singleton;
                if (nm != null && who == nm.LocalClientId)
                {
                    return; // our own choice is already known
                }
                Remember(who, c);
                // [Spray] AcceptHostColor: with the host's own choice, the cans this player holds
                // take it when on, or this player's own when off (this handler only runs on clients).
                if (nm != null && who == NetworkManager.ServerClientId) Remember(nm.LocalClientId, ModConfig.SprayAcceptHostColor.Value ? c : Mine());
                // Cached tinted sets are dropped after any update; cans pick up the change when
                // they are next reapplied.
                SprayColor.ForgetCachedMaterials();
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError("[SprayOwners.OnWho] " + e);
            }
        }

        // Host only: tell every client one player's choice.
        private static void BroadcastOne(ulong who, Choice c)
        {
            try
            {
                NetworkManager nm = NetworkManager.Singleton;
                // With only the host connected there is no one to relay to.
                if (nm == null || !nm.IsHost || nm.ConnectedClientsIds.Count <= 1)
                {
                    return;
                }
                // 16 bytes are written: the ulong id plus the 8-byte Choice.
                using (FastBufferWriter w = new FastBufferWriter(24, Allocator.Temp))
                {
                    w.WriteValueSafe(in who);
                    Write(w, c);
                    nm.CustomMessagingManager.SendNamedMessageToAll(SprayWhoMsg, w, NetworkDelivery.Reliable);
                }
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError("[SprayOwners.BroadcastOne] " + e);
            }
        }

        /// <summary>
        /// The layout must match Read exactly; a channel of 1.0 becomes 255 and 0.5 becomes 127.
        /// </summary>
        private static void Write(FastBufferWriter w, Choice c)
        {
            w.WriteByteSafe(c.Mode);
            w.WriteValueSafe(in c.Index);
            w.WriteByteSafe((byte)(c.Colour.r * 255f));
            w.WriteByteSafe((byte)(c.Colour.g * 255f));
            w.WriteByteSafe((byte)(c.Colour.b * 255f));
        }

        private static Choice Read(FastBufferReader reader)
        {
            reader.ReadByteSafe(out byte mode);
            reader.ReadValueSafe(out int index);
            reader.ReadByteSafe(out byte r);
            reader.ReadByteSafe(out byte g);
            reader.ReadByteSafe(out byte b);
            // Decoding divides by 255, so 127 comes back as about 0.498 rather than exactly 0.5.
            return new Choice(mode, index, new Color(r / 255f, g / 255f, b / 255f));
        }
    }
}
