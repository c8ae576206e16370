// Stands in for Steamworks.NET's SteamUser, SteamFriends and SteamMatchmaking: the local user and the lobby, from the settings.
namespace Steamworks
{
    public static class SteamUser
    {
        public static CSteamID GetSteamID() => new CSteamID(LocalSteam.Me);
    }

    public static class SteamFriends
    {
        public static string GetPersonaName() => LocalSteam.Name;
    }

    /// <summary>The settings describe the one lobby this user is in; every lobby id but Nil means it.</summary>
    public static class SteamMatchmaking
    {
        public static CSteamID GetLobbyOwner(CSteamID steamIDLobby)
            => steamIDLobby == CSteamID.Nil ? CSteamID.Nil : new CSteamID(LocalSteam.LobbyOwner);

        public static int GetNumLobbyMembers(CSteamID steamIDLobby)
            => steamIDLobby == CSteamID.Nil ? 0 : LocalSteam.LobbyMembers.Length;

        public static CSteamID GetLobbyMemberByIndex(CSteamID steamIDLobby, int iMember)
            => new CSteamID(LocalSteam.LobbyMembers[iMember]);
    }
}
