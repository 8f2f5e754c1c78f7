/*
 * Wraps a native message system handle and its channels for managed callers. The constructor pins
 * a 65535-byte buffer under the static send stream Ns, which every channel shares, and then
 * creates the native system. Listening or connecting goes through a proxy that keeps its callback
 * delegates alive with GCHandles and wraps each native channel pointer in a MessageChannel before
 * calling the user delegate. Opening a channel registers its lost and message callbacks and keeps
 * it in the static Channels list until it is lost. Send and BroadCast serialise a Message into Ns
 * and hand its pointer and written length to native code.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace libManagedMessageSystem {
    /// <summary>
    /// 网络系统管理器
    /// </summary>
    public class MessageSystem : IDisposable {
        public delegate void OnAccept(MessageChannel mc);
        public delegate void OnConnectSuccess(MessageChannel mc);
        public delegate void OnConnectFailed(int ec);

        /// <summary>
        /// Constructing an instance reinitialises static state shared by all instances, namely the
        /// Channels list, the send stream and its pinned buffer, so a second MessageSystem replaces
        /// what the first one set up.
        /// </summary>
        public unsafe MessageSystem() {
            Channels = new List<MessageChannel>();

            Ns = new NetStream();
            NsBuffer = new byte[65535];
            // The buffer is pinned so the raw pointer handed to Ns stays valid; the pin on the
            // buffer it replaces is released.
            if (NsBufferHandle.IsAllocated)
                NsBufferHandle.Free();
            NsBufferHandle = GCHandle.Alloc(NsBuffer, GCHandleType.Pinned);
            Ns.Reset(
                (byte*)NsBufferHandle.AddrOfPinnedObject().ToPointer(),
                (uint)NsBuffer.Length
            );

            m_pMessageSystem = libMessageSystemApi.MessageSystemCreate();
        }

        /// <summary>
        /// Forwards the option as its numeric key together with nValue, for example IS_SINGLETHREAD
        /// becomes key 2.
        /// </summary>
        public void SetOption(MessageSystemOption op, uint nValue) {
            libMessageSystemApi.MessageSystemSetOption(m_pMessageSystem, (uint)op, nValue);
        }

        public void ListenLocalSystem(string ip, ushort port, OnAccept a) {
            // Each call gets a fresh proxy that owns the user's accept delegate and the native
            // callback bound to it.
            ListenProxy lp = new ListenProxy();
            lp.Listen(m_pMessageSystem, ip, port, a);
        }

        public void ConnectRemoteSystem(string ip, ushort port, OnConnectSuccess s, OnConnectFailed f) {
            ConnectProxy cp = new ConnectProxy();
            cp.Connect(m_pMessageSystem, ip, port, s, f);
        }

        public virtual void Dispose() {
            if (m_pMessageSystem != IntPtr.Zero) {
                libMessageSystemApi.MessageSystemDestroy(m_pMessageSystem);
                m_pMessageSystem = IntPtr.Zero;
            }
        }

        public void Poll(uint wait) {
            libMessageSystemApi.MessageSystemPoll(m_pMessageSystem, wait);
        }

        private class ListenProxy {
            private OnAccept m_pa = null;
            GCHandle m_h;

            public void Listen(IntPtr ms, string ip, ushort port, OnAccept a) {
                m_pa = a;
                libMessageSystemApi.OnAccept onAccept = this.OnAccept;
                // The normal GCHandle roots the delegate, and through it this proxy, which nothing
                // else references once Listen returns.
                m_h = GCHandle.Alloc(onAccept);
                libMessageSystemApi.MessageSystemListenLocalSystem(
                    ms, ip, port, onAccept, IntPtr.Zero
                );
            }

            /// <summary>
            /// Wraps the native channel pointer in a new MessageChannel. The user delegate has to
            /// call Open on it, because that is where the message and lost callbacks get
            /// registered.
            /// </summary>
            private void OnAccept(IntPtr mc, IntPtr ud) {
                MessageChannel cmc = new MessageChannel(mc);
                m_pa(cmc);
            }
        }

        private class ConnectProxy {
            private OnConnectSuccess m_ps;
            private OnConnectFailed m_pf;
            GCHandle m_h1;
            GCHandle m_h2;
            public void Connect(IntPtr ms, string ip, ushort port, OnConnectSuccess s, OnConnectFailed f) {
                m_ps = s;
                m_pf = f;

                // Both delegates are rooted because native code may call either one after Connect
                // returns. The same handles keep this otherwise unreferenced proxy alive.
                libMessageSystemApi.OnConnectSuccess onConnectSuccess = this.OnConnectSuccess;
                m_h1 = GCHandle.Alloc(onConnectSuccess);
                libMessageSystemApi.OnConnectFailed onConnectFailed = this.OnConnectFailed;
                m_h2 = GCHandle.Alloc(onConnectFailed);

                libMessageSystemApi.MessageSystemConnectRemoteSystem(
                    ms, ip, port, onConnectSuccess, onConnectFailed, IntPtr.Zero
                 );
            }

            /// <summary>
            /// Runs the user delegate before releasing the handles, so the proxy and its delegates
            /// stay reachable until the user code returns.
            /// </summary>
            private void OnConnectSuccess(IntPtr mc, IntPtr ud) {
                MessageChannel cmc = new MessageChannel(mc);
                m_ps(cmc);
                m_h1.Free();
                m_h2.Free();
            }

            /// <summary>
            /// Passes the native error code through unchanged, then frees both handles as the
            /// success path does.
            /// </summary>
            private void OnConnectFailed(int ec, IntPtr ud) {
                m_pf(ec);
                m_h1.Free();
                m_h2.Free();
            }
        }

        /// <summary>
        /// 底层MessageSystem对象指针
        /// </summary>
        private IntPtr m_pMessageSystem;

        /// <summary>
        /// 所有的Channel的集合
        /// </summary>
        internal static List<MessageChannel> Channels;

        /// <summary>
        /// 发送消息时使用的内部数据包
        /// </summary>
        internal static NetStream Ns;
        private static byte[] NsBuffer;
        private static GCHandle NsBufferHandle;
    }

    /// <summary>
    /// 简单的WrapClass
    /// </summary>
    public class MessageChannel {
        /// <summary>
        /// Wraps a native channel pointer without opening it. m_ns is a reusable view that OnMsg
        /// points at each received buffer.
        /// </summary>
        public MessageChannel(IntPtr pMessageChannel) {
            m_pMessageChannel = pMessageChannel;
            m_pHandler = null;
            m_ns = new NetStream();
        }

        /// <summary>
        /// 打开频道，传入处理方法
        /// </summary>
        public unsafe void Open(IMessageHandler h) {
            // The handler is stored before the native callbacks are registered, so OnMsg and
            // OnLost find it set.
            m_pHandler = h;

            libMessageSystemApi.OnLost onLost = this.OnLost;
            m_h1 = GCHandle.Alloc(onLost);

            libMessageSystemApi.OnMsg onMsg = this.OnMsg;
            m_h2 = GCHandle.Alloc(onMsg);


            libMessageSystemApi.MessageChannelOpen(
                m_pMessageChannel,
                onLost,
                onMsg
            );

            // Adding the channel to the static list keeps this wrapper reachable from managed code
            // until OnLost removes it.
            MessageSystem.Channels.Add(this);
        }

        /// <summary>
        /// 发送数据包
        /// </summary>
        public unsafe bool Send(Message m, ushort nMessageId, ushort nDispatchId) {
            //判断消息号
            if (0 == nMessageId)
                return false;//消息号不可以为0

            // Resetting only the positions reuses the pinned buffer behind Ns. Because Ns is
            // static, sends from every channel share it, and each send overwrites the previous
            // payload.
            MessageSystem.Ns.Reset();
            m.Write(MessageSystem.Ns);

            // WriteLength is the number of bytes the message wrote. For example, a message that
            // writes one Int32 and a 3-char string sends 4 + 4 + 3 = 11 bytes.
            return libMessageSystemApi.MessageChannelSend(
                m_pMessageChannel,
                MessageSystem.Ns.DataPoint,
                MessageSystem.Ns.WriteLength,
                nMessageId,
                nDispatchId
            );
        }

        /// <summary>
        /// 广播
        /// </summary>
        public unsafe bool BroadCast(Message m, ushort nMessageId, ushort[] nDispatchIds, ushort nDispatchCount) {
            // Serialises the message the same way Send does. The ushort array is marshalled as a
            // pointer, and nDispatchCount tells native code how many entries to read.
            MessageSystem.Ns.Reset();
            m.Write(MessageSystem.Ns);

            return libMessageSystemApi.MessageChannelBroadCast(
                m_pMessageChannel,
                MessageSystem.Ns.DataPoint,
                MessageSystem.Ns.WriteLength,
                nMessageId,
                nDispatchIds,
                nDispatchCount
            );
        }

        /// <summary>
        /// 转发一个协议
        /// </summary>
        public unsafe bool Dispatch(ushort nDispatchId, ushort nMessageId, NetStream ns) {
            //判断消息号
            if (0 == nMessageId)
                return false;//消息号不可以为0

            // DataLength is the whole block the stream was reset to, not its read or write
            // position. A stream received in OnMsg is therefore forwarded in full: a 20-byte
            // message stays 20 bytes even after the handler has read 8.
            return libMessageSystemApi.MessageChannelSend(
                m_pMessageChannel,
                ns.DataPoint,
                ns.DataLength,
                nMessageId,
                nDispatchId
            );
        }

        /// <summary>
        /// Removes the wrapper from Channels first, then notifies the handler, then frees both
        /// delegate handles.
        /// </summary>
        private void OnLost(IntPtr mc) {
            MessageSystem.Channels.Remove(this);
            m_pHandler.OnLost();
            m_h1.Free();
            m_h2.Free();
        }

        private unsafe void OnMsg(IntPtr mc, byte* pBase, uint length, ushort nDispatchId, ushort nMessageId) {
            // m_ns is reused for every message on this channel, so each callback re-points it at
            // the new buffer. Its read position restarts at 0 and DataLength equals length.
            m_ns.Reset(pBase, length);
            m_pHandler.OnMsg(this, nDispatchId, nMessageId, m_ns);
        }

        private IntPtr m_pMessageChannel;
        private IMessageHandler m_pHandler;

        private NetStream m_ns;

        GCHandle m_h1;
        GCHandle m_h2;
    }
}
