/*
 * Keys for SetOption; each member's numeric value is the key sent to native code.
 */
namespace libManagedMessageSystem {
    public enum MessageSystemOption : uint {
        MAX_MSG_CACHE_SIZE = 0,
        MAX_BLOCK_CACHE_SIZE = 1,
        IS_SINGLETHREAD = 2,
        MAX_WORKTHREAD_COUNT = 3
    }
}
