/*
 * Handles channel messages. Echo answers are decoded as a Packet and their fields a, b and c are
 * printed, while echo requests are ignored.
 */
using System;
using libManagedMessageSystem;

namespace ManagedEchoClient
{
    class TestMessageHandler : IMessageHandler
    {
        public virtual void OnLost()
        {
            Console.WriteLine("OnLost");
        }

        public virtual void OnMsg(MessageChannel mc, ushort nDispatchId, ushort nMessageId, NetStream ns)
        {
            // Any other message id is ignored.
            switch (nMessageId)
            {
                case (ushort)NetMessageID.ID_ECHOREQ:
                    break;
                case (ushort)NetMessageID.ID_ECHOANS:
                    Packet packet = new Packet();
                    // Reads every field, including s, even though s is not printed.
                    packet.Read(ns);
                    Console.WriteLine("a={0},b={1},c={2}", packet.a, packet.b, packet.c);
                    break;
            }

        }
    }
}
