/*
 * Computes the standard reflected CRC-32 (polynomial 0xEDB88320, start value and final XOR of
 * 0xFFFFFFFF) over a byte array. A 256-entry lookup table is filled once by the static constructor
 * before first use, and GetCRC32 returns the checksum as four bytes.
 */
using System;
using System.Text;

namespace briteza
{
    /// <summary>
    /// CRC32チェックサムを計算するクラス
    /// </summary>
    public static class CRC32
    {
        private const int nTableLength = 256;
        private static uint[] pnCRCTable; // ０～２５５までのＣＲＣテーブル値
        
        /// <summary>
        /// CRC32テーブルを生成する
        /// </summary>
        static CRC32()
        {
            // とりあえず、２５６バイトのテーブルを作っておく
            pnCRCTable = new uint[nTableLength];
            for (uint n = 0; n < nTableLength; n++)
            {
                uint i;
                uint c = n;
                for (i = 0; i < 8; i++)
                {
                    // Eight shift steps fold one byte's bits. When the low bit is set, the shifted
                    // value is XORed with the polynomial, so entry 0 stays 0.
                    c = ((c & 1) == 0) ? (c >> 1) : (0xEDB88320 ^ (c >> 1));
                }
                pnCRCTable[n] = c;
            }
        }

        /// <summary>
        /// バイトバッファに対するCRC32チェックサムを取得する
        /// </summary>
        /// <param name="buf">　入力、入力バイトバッファ</param>
        /// <returns>　入力バイトバッファに対するCRC32チェックサム</returns>
        public static byte[] GetCRC32(byte[] buf)
        {
            uint n;
            // チェックサム初期化
            uint nCRC = 0xffffffff;
            for (n = 0; n < buf.Length; n++)
            {
                // テーブル値の取得（XOR演算必要あり）
                nCRC = pnCRCTable[(nCRC ^ buf[n]) & 0xFF] ^ (nCRC >> 8);
            }
            // XOR最後にXOR演算必要
            uint final_crc = nCRC ^ 0xFFFFFFFF;
            // BitConverter emits the host's byte order, low byte first on little-endian machines.
            // An empty buffer leaves 0xFFFFFFFF, which the final XOR turns into four zero bytes.
            byte[] result = BitConverter.GetBytes(final_crc);
            return result;
        } // GetCRC32 
    } // CRC32
} // namespace
