// Stands in for Steamworks.NET's SteamNetworkingMessages and its structs: messages to and from other Steam users, carried by LocalSteam.
using System;
using System.Runtime.InteropServices;

namespace Steamworks
{
    public static class SteamNetworkingMessages
    {
        public static bool AcceptSessionWithUser(ref SteamNetworkingIdentity identityRemote)
            => LocalSteam.Accept(identityRemote.GetSteamID64());

        public static bool CloseSessionWithUser(ref SteamNetworkingIdentity identityRemote)
            => LocalSteam.Close(identityRemote.GetSteamID64());

        public static EResult SendMessageToUser(ref SteamNetworkingIdentity identityRemote, IntPtr pubData, uint cubData, int nSendFlags, int nRemoteChannel)
        {
            var data = new byte[cubData];
            Marshal.Copy(pubData, data, 0, data.Length);
            return LocalSteam.Send(identityRemote.GetSteamID64(), nRemoteChannel, data) ? EResult.k_EResultOK : EResult.k_EResultNoConnection;
        }

        /// <summary>Each message returned is unmanaged memory the caller frees with SteamNetworkingMessage_t.Release.</summary>
        public static int ReceiveMessagesOnChannel(int nLocalChannel, IntPtr[] ppOutMessages, int nMaxMessages)
        {
            var messages = LocalSteam.Receive(nLocalChannel, Math.Min(nMaxMessages, ppOutMessages.Length));
            for (int i = 0; i < messages.Count; i++)
                ppOutMessages[i] = SteamNetworkingMessage_t.Alloc(messages[i].From, messages[i].Data);
            return messages.Count;
        }
    }

    public struct SteamNetworkingIdentity
    {
        private ulong _steamId;

        public void SetSteamID64(ulong steamID) => _steamId = steamID;
        public ulong GetSteamID64() => _steamId;
    }

    /// <summary>
    /// Only three fields, so this layout matches the blocks Alloc makes in this stub, not Steam's
    /// native message struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SteamNetworkingMessage_t
    {
        public IntPtr m_pData;
        public int m_cbSize;
        public SteamNetworkingIdentity m_identityPeer;

        public static SteamNetworkingMessage_t FromIntPtr(IntPtr pointer) => Marshal.PtrToStructure<SteamNetworkingMessage_t>(pointer);

        /// <summary>
        /// Frees the two blocks Alloc made, where Steamworks.NET's Release hands the message back
        /// to Steam.
        /// </summary>
        public static void Release(IntPtr pointer)
        {
            Marshal.FreeHGlobal(FromIntPtr(pointer).m_pData);
            Marshal.FreeHGlobal(pointer);
        }

        internal static IntPtr Alloc(ulong from, byte[] data)
        {
            var message = new SteamNetworkingMessage_t { m_pData = Marshal.AllocHGlobal(data.Length), m_cbSize = data.Length };
            message.m_identityPeer.SetSteamID64(from);
            Marshal.Copy(data, 0, message.m_pData, data.Length);
            IntPtr pointer = Marshal.AllocHGlobal(Marshal.SizeOf<SteamNetworkingMessage_t>());
            Marshal.StructureToPtr(message, pointer, false);
            return pointer;
        }
    }

    public struct SteamNetworkingMessagesSessionRequest_t
    {
        public SteamNetworkingIdentity m_identityRemote;
    }

    public struct SteamNetworkingMessagesSessionFailed_t
    {
        public SteamNetConnectionInfo_t m_info;
    }

    public struct SteamNetConnectionInfo_t
    {
        public SteamNetworkingIdentity m_identityRemote;
        public int m_eEndReason;
        public string m_szEndDebug;
    }

    /// <summary>
    /// Only two of Steam's result codes, with Steam's numbers.
    /// </summary>
    public enum EResult
    {
        k_EResultOK = 1,
        k_EResultNoConnection = 3,
    }
}
