/*
 * Holds one echo message of an int, a float, a string and an unsigned int, which Read and Write
 * handle in the same field order so both ends agree on the layout.
 */
using System;
using libManagedMessageSystem;

namespace ManagedEchoClient
{
    class Packet : Message
    {
        public int a = 0;

        public float b = 0.0f;

        public string s = null;

        public UInt32 c = 0;

        /// <summary>
        /// Must mirror Write's order exactly, or every later field is misread.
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
}
