/*
 * Connects to port 5000 on the local machine. When the connection succeeds, it opens the channel
 * with a handler, sends one echo packet and broadcasts the same packet to channel ids 0 through 9.
 * Main then polls forever.
 */
using System;
using libManagedMessageSystem;

namespace ManagedEchoClient
{
    class Program
    {
        public static void OnConnectSuccess(MessageChannel mc)
        {
            Console.WriteLine("OnConnectSuccess");
            TestMessageHandler msgHandler = new TestMessageHandler();
            // The handler is attached before anything is sent, so replies on this channel go to
            // TestMessageHandler.OnMsg.
            mc.Open(msgHandler);

            ushort[] vMcId = new ushort[10];
            for (int i = 0; i < 10; ++i)
            {
                vMcId[i] = (ushort)i;
            }

            // 发送一个回声数据包。
            Packet packet = new Packet();
            packet.a = 10;
            packet.b = 12121212.3333f;
            packet.s = "hello world";
            packet.c = 110;
            mc.Send(packet, (ushort)NetMessageID.ID_ECHOANS, (ushort)NetMessageID.ID_ECHOREQ);
            // The count passed is the array length, 10, so the broadcast targets ids 0 to 9.
            mc.BroadCast(packet, (ushort)NetMessageID.ID_ECHOANS, vMcId, (ushort)vMcId.Length);
        }

        public static void OnConnectFailed(int ec)
        {
            Console.WriteLine("OnConnectFailed");
        }

        static void Main(string[] args)
        {
            try
            {
                MessageSystem messageSystem = new MessageSystem();
                messageSystem.ConnectRemoteSystem("127.0.0.1", 5000, OnConnectSuccess, OnConnectFailed);

                // The loop has no exit, so only an exception leaves it.
                while (true)
                {
                    messageSystem.Poll(1000);
                }
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception.ToString());
            }


            // Keeps the console open after an exception is printed.
            Console.ReadLine();
        }
    }
}
