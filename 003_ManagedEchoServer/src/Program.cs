using System;
using libManagedMessageSystem;

namespace ManagedEchoServer
{
    class Packet : Message
    {
        public int a = 0;
        public float b = 0;
        public String s = null;
        public uint c = 0;
        /// <summary>
        /// Fields are read in the same order Write emits them (int, float, string, uint), so the
        /// two methods must change together.
        /// </summary>
        public override void Read(NetStream stream)
        {
            a = stream.ReadInt32();
            b = stream.ReadFloat();
            s = stream.ReadString();
            c = stream.ReadUInt32();
        }

        public override void Write(NetStream stream)
        {
            stream.WriteInt32(a);
            stream.WriteFloat(b);
            stream.WriteString(s);
            stream.WriteUInt32(c);
        }
    }

    class Program
    {
        class TestMessageHandler : IMessageHandler
        {
            public virtual void OnLost()
            {
                System.Console.WriteLine("OnLost");
            }

            public virtual void OnMsg(MessageChannel mc, ushort nDispatchId, ushort nMessageId, NetStream ns)
            {
                switch (nMessageId)
                {
                    // Id 1 is accepted and ignored; any other id matches no case and does nothing.
                    case 1:
                        {
                            break;
                        }
                    case 2:
                        {
                            Packet p = new Packet();
                            p.Read(ns);

                            mc.Dispatch(nDispatchId, nMessageId, ns);
                            break;
                        }
                }
            }
        }

        static void OnAccept(MessageChannel mc)
        {
            mc.Open(new TestMessageHandler());
            System.Console.WriteLine("OnAccept");
        }

        static void Main(string[] args)
        {
            libManagedMessageSystem.MessageSystem ms = new MessageSystem();

            try
            {
                ms.ListenLocalSystem("127.0.0.1", 5000, OnAccept);

                // The loop has no exit, so only an exception from listening or polling reaches the
                // catch and then the final ReadLine.
                while (true)
                {
                    ms.Poll(1000);
                }
            }
            catch (Exception e)
            {
                System.Console.WriteLine(e.ToString());
            }

            // Keeps the console open after an exception has been printed.
            System.Console.ReadLine();
        }
    }
}
