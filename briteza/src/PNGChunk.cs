/*
 * Models one PNG chunk as a length, a four-byte type tag, a data block and a CRC, and converts it
 * to and from the stream layout. Builders set the tag through Header and then set Data, or fill
 * the protected fields and call SetCRC32. GetBinary writes the chunk out and ReadFromBinary parses
 * the same layout back. The subclasses build or read their own chunk kinds on this shared state,
 * and they copy a chunk by feeding GetBinary's output into ReadFromBinary.
 */
using System;
using System.Linq;
using System.Text;

namespace briteza
{
    /// ---------------------------------------------------------------------------------------------
    public class PNGChunk
    {
        /// <summary>
        /// Computed on each read from the current arrays. For tag "IEND" with empty data it is 4 +
        /// 4 + 0 + 4 = 12. The private setter does nothing.
        /// </summary>
        public int TotalSize
        {
            get { return GetSize(); }
            private set { }
        }

        public string Header
        {
            // The tag is converted with hEnc (UTF-8), so a four-character ASCII tag gives the four
            // bytes a PNG chunk type needs.
            get { return hEnc.GetString(pnHeader); }
            set { pnHeader = hEnc.GetBytes(value); }
        }
        // Setting the data recomputes the length and the CRC, so the header must be set first.
        public byte[] Data
        {
            get { return pnData; }
            set { pnData = value; nLength = (uint)value.Length; SetCRC32(); }
        }

        /// <summary>
        /// Set to UTF-8 by the base constructor. That constructor also runs before the body of
        /// every subclass constructor shown, so hEnc is set even in the copy constructors that do
        /// not assign it.
        /// </summary>
        protected Encoding hEnc;
        protected uint nLength;
        /// <summary>
        /// pnCRC is kept in the reverse of its stream byte order. ReadFromBinary reverses it when
        /// reading, and GetBinary reverses it again when writing. SetCRC32 stores CRC32.GetCRC32's
        /// result as it is returned.
        /// </summary>
        protected byte[] pnHeader, pnData, pnCRC;

        /// ---------------------------------------------------------------------------------------------
        public PNGChunk()
        {
            hEnc = Encoding.GetEncoding("UTF-8");
        }
        /// ---------------------------------------------------------------------------------------------
        public PNGChunk(string tag, byte[] data)
        {
            hEnc = Encoding.GetEncoding("UTF-8");
            // Header must be set before Data, whose setter sets the length and the CRC, because the
            // CRC covers the tag bytes followed by the data.
            Header = tag;
            Data = data;
        }

        /// ---------------------------------------------------------------------------------------------
        protected int GetSize()
        {
            // The leading sizeof(uint) is the four-byte length field, which is not kept as bytes.
            // All three arrays must be non-null here.
            int length = sizeof(uint) + pnHeader.Length + pnData.Length + pnCRC.Length;
            return length;
        }

        /// ---------------------------------------------------------------------------------------------
        protected void SetCRC32()
        {
            // The CRC covers the tag and the data but not the length field, so those two are
            // joined into one buffer first.
            byte[] input = new byte[pnHeader.Length + pnData.Length];
            Buffer.BlockCopy(pnHeader, 0, input, 0, pnHeader.Length);
            Buffer.BlockCopy(pnData, 0, input, pnHeader.Length, pnData.Length);
            // The CRC must be recomputed after any change to the header or data, or GetBinary
            // writes a stale CRC; the Data setter does so.
            pnCRC = CRC32.GetCRC32(input);
        }

        /// ---------------------------------------------------------------------------------------------
        public bool CheckChunkHeader(string tag)
        {
            // Compares the stored tag with the UTF-8 bytes of tag, first by length and then byte
            // by byte. It returns true only on an exact match, so the comparison is
            // case-sensitive.
            byte[] check = hEnc.GetBytes(tag);
            bool ret = true;
            if (pnHeader.Length != check.Length)
            {
                ret = false;
                return ret;
            }
            for (int i = 0; i < pnHeader.Length; i++)
            {
                if (pnHeader[i] != check[i])
                {
                    ret = false;
                    return ret;
                }
            }
            return ret;
        }

        /// ---------------------------------------------------------------------------------------------
        public string GetDebugString()
        {
            // Recomputes the CRC from the current tag and data and prints it (CCRC) next to the
            // stored one (OCRC). Both are read from bytes in the same orientation, so equal values
            // mean the stored CRC still matches.
            byte[] input = new byte[pnHeader.Length + pnData.Length];
            Buffer.BlockCopy(pnHeader, 0, input, 0, pnHeader.Length);
            Buffer.BlockCopy(pnData, 0, input, pnHeader.Length, pnData.Length);
            byte[] crc = CRC32.GetCRC32(input);
            uint newCrc32 = BitConverter.ToUInt32(crc, 0);
            uint oldCrc32 = BitConverter.ToUInt32(pnCRC, 0);

            var enc = Encoding.GetEncoding("UTF-8");
            var sb = new StringBuilder();
            sb.AppendFormat("{0}:  {1}    OCRC=0x{2:X08}  CCRC=0x{3:X08}", enc.GetString(pnHeader), nLength, oldCrc32, newCrc32);
            string ret = sb.ToString();
            return ret;
        }

        /// ---------------------------------------------------------------------------------------------
        public byte[] GetBinary()
        {
            int length = GetSize();
            byte[] buf = new byte[length];

            int offset = 0;
            // BitConverter gives host byte order. Reversing it gives the big-endian length PNG
            // stores when the host is little-endian, so a 13-byte data block is written as 00 00
            // 00 0D.
            var bufLength = BitConverter.GetBytes(nLength);
            Buffer.BlockCopy(bufLength.Reverse().ToArray(), 0, buf, offset, bufLength.Length);
            offset += bufLength.Length;
            Buffer.BlockCopy(pnHeader, 0, buf, offset, pnHeader.Length);
            offset += pnHeader.Length;
            Buffer.BlockCopy(pnData, 0, buf, offset, pnData.Length);
            offset += pnData.Length;
            // The CRC is reversed in the same way, which undoes the reversal made in
            // ReadFromBinary.
            Buffer.BlockCopy(pnCRC.Reverse().ToArray(), 0, buf, offset, pnCRC.Length);
            offset += pnCRC.Length;
            return buf;
        }

        /// ---------------------------------------------------------------------------------------------
        public bool ReadFromBinary(byte[] buf, int offset)
        {
            // Returns true when the buffer is too short and false on success, the same
            // true-means-failure convention as CheckMetaData and WriteFile. From offset it needs
            // length (4) + tag (4) + data + CRC (4) bytes, and the tag is always read as four
            // bytes.
            int index = offset;
            int boundary = 0;
            byte[] pnLengthBuf = new byte[sizeof(uint)];
            boundary = index + pnLengthBuf.Length;
            if (boundary > buf.Length) return true;
            Buffer.BlockCopy(buf, index, pnLengthBuf, 0, pnLengthBuf.Length);
            pnLengthBuf = pnLengthBuf.Reverse().ToArray();
            nLength = BitConverter.ToUInt32(pnLengthBuf, 0);

            index = boundary;
            // The long cast keeps the bound check from overflowing when a damaged length is close
            // to uint.MaxValue. When this check fails, nLength has already been replaced.
            if ((long)index + nLength + sizeof(uint) + sizeof(uint) > buf.Length) return true;
            pnHeader = new byte[sizeof(uint)];
            Buffer.BlockCopy(buf, index, pnHeader, 0, pnHeader.Length);
            index += pnHeader.Length;
            pnData = new byte[nLength];
            Buffer.BlockCopy(buf, index, pnData, 0, pnData.Length);
            index += pnData.Length;
            pnCRC = new byte[sizeof(uint)];
            Buffer.BlockCopy(buf, index, pnCRC, 0, pnCRC.Length);
            pnCRC = pnCRC.Reverse().ToArray();
            return false;
        }
    }
}
