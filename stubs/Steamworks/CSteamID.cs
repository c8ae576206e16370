// Stands in for Steamworks.NET's CSteamID: a Steam user or lobby id.
namespace Steamworks
{
    /// <summary>
    /// ToString is not overridden here; Steamworks.NET's prints the number.
    /// </summary>
    public struct CSteamID
    {
        public static readonly CSteamID Nil = new CSteamID();

        public ulong m_SteamID;

        public CSteamID(ulong ulSteamID)
        {
            m_SteamID = ulSteamID;
        }

        public static bool operator ==(CSteamID x, CSteamID y) => x.m_SteamID == y.m_SteamID;
        public static bool operator !=(CSteamID x, CSteamID y) => x.m_SteamID != y.m_SteamID;
        public override bool Equals(object other) => other is CSteamID id && id.m_SteamID == m_SteamID;
        public override int GetHashCode() => m_SteamID.GetHashCode();
    }
}
