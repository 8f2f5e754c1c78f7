/*
 * Reads and writes primitive values and length-prefixed strings over an unmanaged memory block it
 * does not own. Reset(pData, nLength) attaches a block and zeroes both positions. Reads and writes
 * advance separate cursors, each checked against the block length, and throw when a value would
 * run past the end.
 */
using System;

namespace libManagedMessageSystem {
    /// <summary>
    /// 数据传输包
    /// </summary>
    public class NetStream {
        public uint ReadLength {
            get {
                return m_nReadPos;
            }
        }

        public uint WriteLength {
            get {
                return m_nWritePos;
            }
        }

        public uint DataLength {
            get {
                return m_nLength;
            }
        }

        public unsafe byte ReadByte() {
            TryRead(1);
            return m_pData[m_nReadPos++];
        }

        public unsafe sbyte ReadSByte() {
            TryRead(1);
            return (sbyte)m_pData[m_nReadPos++];
        }

        public unsafe UInt16 ReadUint16() {
            TryRead(2);
            // Values are read through a pointer cast, so they come out in the machine's native
            // byte order, exactly as the bytes lie in the block.
            UInt16* rtb = (UInt16*)(m_pData + m_nReadPos);
            m_nReadPos += 2;
            return *rtb;
        }

        public unsafe Int16 ReadInt16() {
            TryRead(2);
            Int16* rtb = (Int16*)(m_pData + m_nReadPos);
            m_nReadPos += 2;
            return *rtb;
        }

        public unsafe UInt32 ReadUInt32() {
            TryRead(4);
            UInt32* rtb = (UInt32*)(m_pData + m_nReadPos);
            m_nReadPos += 4;
            return *rtb;
        }

        public unsafe Int32 ReadInt32() {
            TryRead(4);
            Int32* rtb = (Int32*)(m_pData + m_nReadPos);
            m_nReadPos += 4;
            return *rtb;
        }

        public unsafe float ReadFloat() {
            TryRead(4);
            float* rtb = (float*)(m_pData + m_nReadPos);
            m_nReadPos += 4;
            return *rtb;
        }

        /// <summary>
        /// The format is an Int32 byte count followed by that many bytes. A negative count throws
        /// after only the 4-byte prefix has been consumed, and a count of 3 advances the position
        /// by 7 in total.
        /// </summary>
        public unsafe string ReadString() {
            int len = ReadInt32();
            if (len < 0)
                throw new System.Exception("TryRead Error");
            TryRead((uint)len);
            sbyte* rtb = (sbyte*)(m_pData + m_nReadPos);
            m_nReadPos += (uint)len;
            return new string(rtb, 0, len);

        }

        public unsafe void WriteByte(byte v) {
            TryWrite(1);
            m_pData[m_nWritePos++] = v;
        }

        public unsafe void WriteSByte(sbyte v) {
            TryWrite(1);
            m_pData[m_nWritePos++] = (byte)v;
        }

        public unsafe void WriteUint16(UInt16 v) {
            TryWrite(2);
            UInt16* wtb = (UInt16*)(m_pData + m_nWritePos);
            *wtb = v;
            m_nWritePos += 2;
        }

        public unsafe void WriteInt16(Int16 v) {
            TryWrite(2);
            Int16* wtb = (Int16*)(m_pData + m_nWritePos);
            *wtb = v;
            m_nWritePos += 2;
        }

        public unsafe void WriteUInt32(UInt32 v) {
            TryWrite(4);
            UInt32* wtb = (UInt32*)(m_pData + m_nWritePos);
            *wtb = v;
            m_nWritePos += 4;
        }

        public unsafe void WriteInt32(Int32 v) {
            TryWrite(4);
            Int32* wtb = (Int32*)(m_pData + m_nWritePos);
            *wtb = v;
            m_nWritePos += 4;
        }

        public unsafe void WriteFloat(float f) {
            TryWrite(4);
            float* wtb = (float*)(m_pData + m_nWritePos);
            *wtb = f;
            m_nWritePos += 4;
        }

        /// <summary>
        /// Writes the char count as a UInt32, then one byte per char keeping only the low 8 bits of
        /// each, so the prefix matches the byte count ReadString expects.
        /// </summary>
        public void WriteString(string s) {

            WriteUInt32((UInt32)s.Length);
            for (int n = 0; n < s.Length; ++n)
                WriteByte((byte)s[n]);
        }

        /// <summary>
        /// The first test stops the unsigned subtraction from wrapping. The second rejects a read
        /// longer than what remains: with length 10 and position 8, reading 4 throws because 4 &gt;
        /// 2.
        /// </summary>
        private void TryRead(uint nLength) {
            if (m_nReadPos > m_nLength || nLength > m_nLength - m_nReadPos)
                throw new System.Exception("TryRead Error");
        }

        /// <summary>
        /// Writes are bounded by the same block length as reads, so the shared send stream can hold
        /// at most 65535 bytes.
        /// </summary>
        private void TryWrite(uint nLength) {
            if (m_nWritePos > m_nLength || nLength > m_nLength - m_nWritePos)
                throw new System.Exception("TryWrite Error");
        }

        //要求在调用之前 给本结构申请data的数据内存
        internal unsafe void Reset(byte* pData, uint nLength) {
            // Zeroing both positions makes a reattached stream start reading and writing at the
            // beginning of the new block.
            m_pData = pData;
            m_nLength = nLength;
            m_nReadPos = 0;
            m_nWritePos = 0;
        }

        //用来重置读取和写入的位置
        internal void Reset() {
            // Keeps the block and its length, so the next write overwrites the bytes of the
            // previous one.
            m_nReadPos = 0;
            m_nWritePos = 0;
        }

        internal unsafe byte* DataPoint {
            get {
                return m_pData;
            }
        }

        private unsafe byte* m_pData;  //连续内存块，外部保证它的生命周期
        private uint m_nLength;        //内存块大小

        private uint m_nReadPos;
        private uint m_nWritePos;
    }
}
