namespace libManagedMessageSystem {
    /// <summary>
    /// 消息处理接口
    /// 必须要实现的方法
    /// 2 public void OnLost();
    /// 3 public void OnMsg(MessageChannel mc, ushort nDispatchId, ushort nMessageId, NetStream ns);
    /// </summary>
    public interface IMessageHandler {
        /// <summary>
        /// OnLost is called once, after the channel has left MessageSystem.Channels.
        /// </summary>
        void OnLost();
        /// <summary>
        /// ns is only valid during this call; copy any data that is needed later.
        /// </summary>
        void OnMsg(MessageChannel mc, ushort nDispatchId, ushort nMessageId, NetStream ns);
    }
}
