// Stand-in for Facepunch Steamworks (SteamId, Friend): plain working replacement, not Facepunch's code.
namespace Steamworks
{
    public struct SteamId
    {
        public ulong Value;

        public static implicit operator SteamId(ulong value) => new SteamId { Value = value };
        public static implicit operator ulong(SteamId value) => value.Value;

        public override string ToString() => Value.ToString();
    }

    /// <summary>A Steam user as this machine knows them.</summary>
    public struct Friend
    {
        public SteamId Id;

        public Friend(SteamId steamid)
        {
            Id = steamid;
        }

        /// <summary>The locally known name, or "[unknown]" while Steam has not told this machine yet.</summary>
        public string Name => SteamFriends.KnownName(Id.Value) ?? "[unknown]";

        public override string ToString() => $"{Name} ({Id})";
    }
}
