namespace ManagedEchoClient
{
    /// <summary>
    /// Message ids of the echo protocol; the server ignores ID_ECHOREQ and echoes ID_ECHOANS back.
    /// </summary>
    enum NetMessageID
    {
        ID_ECHOREQ = 1,
        ID_ECHOANS = 2
    }
}
