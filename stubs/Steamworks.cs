/*
 * Stand-in for Steam (Steamworks.NET and HeathenEngineering's Steamworks integration), kept in
 * memory: Steam ids, lobby data and owners, friends' persona names, and the app-name lookup.
 */
using System;
using System.Collections.Generic;

namespace Steamworks
{
    public struct CSteamID : IEquatable<CSteamID>
    {
        public static readonly CSteamID Nil = new CSteamID(0UL);
        public ulong m_SteamID;
        public CSteamID(ulong id) { m_SteamID = id; }
        public bool Equals(CSteamID other) => m_SteamID == other.m_SteamID;
        public override bool Equals(object other) => other is CSteamID id && Equals(id);
        public override int GetHashCode() => m_SteamID.GetHashCode();
        public static bool operator ==(CSteamID a, CSteamID b) => a.m_SteamID == b.m_SteamID;
        public static bool operator !=(CSteamID a, CSteamID b) => !(a == b);
    }

    public static class SteamMatchmaking
    {
        internal static readonly Dictionary<CSteamID, Dictionary<string, string>> Data = new Dictionary<CSteamID, Dictionary<string, string>>();
        internal static readonly Dictionary<CSteamID, CSteamID> Owners = new Dictionary<CSteamID, CSteamID>();

        /// <summary>
        /// This stub stores data for any lobby id and always returns true, while Steam returns
        /// false when the lobby id is invalid or the key or value is too long.
        /// </summary>
        public static bool SetLobbyData(CSteamID lobby, string key, string value)
        {
            if (!Data.TryGetValue(lobby, out var data)) Data[lobby] = data = new Dictionary<string, string>();
            data[key] = value;
            return true;
        }

        public static string GetLobbyData(CSteamID lobby, string key) =>
            Data.TryGetValue(lobby, out var data) && data.TryGetValue(key, out string value) ? value : string.Empty;

        public static CSteamID GetLobbyOwner(CSteamID lobby) => Owners.TryGetValue(lobby, out CSteamID owner) ? owner : CSteamID.Nil;
        public static void SetLobbyOwner(CSteamID lobby, CSteamID owner) => Owners[lobby] = owner;
    }

    public static class SteamFriends
    {
        public static readonly Dictionary<ulong, string> Names = new Dictionary<ulong, string>();
        public static string GetFriendPersonaName(CSteamID friend) =>
            Names.TryGetValue(friend.m_SteamID, out string name) ? name : "[unknown]";
    }
}

namespace HeathenEngineering.SteamworksIntegration.API
{
    public static class App
    {
        public static class Web
        {
            public static readonly Dictionary<uint, string> Names = new Dictionary<uint, string>();

            /// <summary>Asks Steam's web list for every app name; here the list never answers.</summary>
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            public static void LoadAppNames(Action callback)
            {
                Loading = true;
            }

            public static bool Loading { get; private set; }
        }
    }
}
