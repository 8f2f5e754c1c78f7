/*
 * Declares the native entry points and callback signatures of libMessageSystem.dll that the
 * managed wrappers use. Functions take the opaque system or channel pointer first. Callbacks
 * receive the channel pointer, plus a user-data pointer where the signature has one.
 */
using System;
using System.Runtime.InteropServices;

namespace libManagedMessageSystem {
    internal class libMessageSystemApi {

        /// <summary>
        /// CharSet only affects string marshalling, so Auto has no effect on these pointer and
        /// integer signatures.
        /// </summary>
        [DllImport("libMessageSystem.dll",
            CharSet = CharSet.Auto
        )]
        public static extern IntPtr MessageSystemCreate();

        [DllImport("libMessageSystem.dll",
            CharSet = CharSet.Auto
        )]
        public static extern void MessageSystemDestroy(IntPtr ms);

        [DllImport("libMessageSystem.dll",
            CharSet = CharSet.Auto
        )]
        public static extern void MessageSystemPoll(IntPtr ms, uint wait);

        [DllImport("libMessageSystem.dll",
            CharSet = CharSet.Auto
        )]
        public static extern void MessageSystemSetOption(IntPtr ms, uint key, uint value);

        /// <summary>
        /// Delegates passed to native functions are marshalled as function pointers. The callers
        /// root them with GCHandle so that those pointers stay callable after the call returns.
        /// </summary>
        public delegate void OnConnectSuccess(IntPtr mc, IntPtr ud);
        public delegate void OnConnectFailed(int ec, IntPtr ud);

        /// <summary>
        /// With Ansi, ip is marshalled as a narrow, null-terminated string for the duration of the
        /// call.
        /// </summary>
        [DllImport("libMessageSystem.dll",
            CharSet = CharSet.Ansi
        )]
        public static extern void MessageSystemConnectRemoteSystem(
            IntPtr ms,
            string ip,
            ushort port,
            OnConnectSuccess s,
            OnConnectFailed f,
            IntPtr ud);


        public delegate void OnAccept(IntPtr mc, IntPtr ud);

        [DllImport("libMessageSystem.dll",
            CharSet = CharSet.Ansi
        )]
        public static extern void MessageSystemListenLocalSystem(
            IntPtr ms,
            string ip,
            ushort port,
            OnAccept a,
            IntPtr ud);


        [DllImport("libMessageSystem.dll",
            CharSet = CharSet.Ansi
        )]
        public static extern void MessageChannelOpen(
            IntPtr mc,
            OnLost l,
            OnMsg m);

        public delegate void OnLost(IntPtr mc);
        /// <summary>
        /// pBase points at length bytes of payload, which MessageChannel.OnMsg wraps in its
        /// NetStream without copying.
        /// </summary>
        public unsafe delegate void OnMsg(IntPtr mc, byte* pBase, uint length, ushort nDispatchId, ushort nMessageId);


        [DllImport("libMessageSystem.dll",
            CharSet = CharSet.Ansi
        )]
        public static extern void MessageChannelClose(
            IntPtr mc);


        /// <summary>
        /// By default the bool result is marshalled as a 4-byte Win32 BOOL, and any nonzero value
        /// reads as true.
        /// </summary>
        [DllImport("libMessageSystem.dll",
            CharSet = CharSet.Ansi
        )]
        public static extern unsafe bool MessageChannelSend(
            IntPtr mc,
            byte* pData,
            uint nLength,
            ushort nMessageId,
            ushort nDispatchId);


        /// <summary>
        /// The blittable ushort array is passed as a pointer to its first element. nDispatchCount
        /// is passed separately because native code receives no array length.
        /// </summary>
        [DllImport("libMessageSystem.dll",
            CharSet = CharSet.Ansi
        )]
        public static extern unsafe bool MessageChannelBroadCast(
            IntPtr mc,
            byte* pData,
            uint nLength,
            ushort nMessageId,
            ushort[] nDispatchIds,
            ushort nDispatchCount);

    }
}
