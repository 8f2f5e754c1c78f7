/*
 * Abstract base for payloads that serialise themselves into and out of a NetStream.
 */
namespace libManagedMessageSystem {
    /// <summary>
    /// 消息
    /// </summary>
    public abstract class Message {
        public abstract void Read(NetStream stream);
        public abstract void Write(NetStream stream);
    }
}
