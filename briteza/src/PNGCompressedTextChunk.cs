/*
 * Builds and reads a PNG zTXt chunk. Its data is the keyword, a zero separator, a
 * compression-method byte of zero, and then the text compressed by ZLibCompresser.
 * CreateCompressedTextChunk fills the base fields directly and ends with SetCRC32, while
 * GetKeyword and GetText split the data at its first zero byte. The copy constructor turns any
 * PNGChunk into this type without checking its tag, so CheckCompressedChunk is how a caller
 * confirms the chunk holds zTXt.
 */
using System;
using System.Text;

namespace briteza
{
    /// ---------------------------------------------------------------------------------------------
    public class PNGCompressedTextChunk : PNGChunk
    {
        protected readonly string pszCompressedTextHeader = "zTXt";

        /// ---------------------------------------------------------------------------------------------
        public PNGCompressedTextChunk()
        {
            hEnc = Encoding.GetEncoding("UTF-8");
        }
        /// ---------------------------------------------------------------------------------------------
        public PNGCompressedTextChunk(PNGChunk hRHS)
        {
            // The source is written out and parsed back, so this chunk gets its own arrays. The
            // result of ReadFromBinary is not checked.
            var buf = hRHS.GetBinary();
            ReadFromBinary(buf, 0);
        }

        /// ---------------------------------------------------------------------------------------------
        public void CreateCompressedTextChunk(string keyword, string text)
        {
            // The fields are written directly rather than through Data, so the SetCRC32 call at
            // the end is what makes the CRC match.
            pnHeader = hEnc.GetBytes(pszCompressedTextHeader);
            byte[] keywordBytes = hEnc.GetBytes(keyword);
            byte[] textBytes = ZLibCompresser.CompressText(text);
            // Example: keyword "Title" (5 bytes) with 20 compressed bytes gives nLength 27, and
            // the compressed text starts at offset 7. The two bytes in between stay 0 from the
            // array allocation.
            nLength = (uint)(keywordBytes.Length + 2 + textBytes.Length);
            pnData = new byte[nLength];
            int offset = 0;
            Buffer.BlockCopy(keywordBytes, 0, pnData, offset, keywordBytes.Length);
            offset += keywordBytes.Length;
            offset += 2;        // Num(1バイト分、値=0x0)と、CompType(1バイト文、値=0x0)
            Buffer.BlockCopy(textBytes, 0, pnData, offset, textBytes.Length);
            offset += textBytes.Length;
            SetCRC32();
        }

        /// ---------------------------------------------------------------------------------------------
        public string GetKeyword()
        {
            int i;
            // If no null byte is found, the whole data is the keyword.
            int end = pnData.Length;
            // Only the first zero byte matters. A keyword with multibyte UTF-8 characters is still
            // cut correctly, because UTF-8 never uses a zero byte inside a character.
            for (i = 0; i < pnData.Length; i++)
            {
                if (pnData[i] == 0x0)
                {
                    end = i;
                    break;
                }
            }
            byte[] input = new byte[end];
            Buffer.BlockCopy(pnData, 0, input, 0, end);
            var ret = hEnc.GetString(input);
            return ret;
        }

        /// ---------------------------------------------------------------------------------------------
        public string[] GetText()
        {
            // Returns { keyword, text }. When the data has no zero byte, the keyword is empty and
            // the whole data is decoded as plain UTF-8 text, without decompression.
            var hList = new string[2];
            int i, end = -1;
            for(i=0; i<pnData.Length; i++){
                if (pnData[i] == 0x0)
                {
                    end = i;
                    break;
                }
            }
            if (end < 0)
            {
                hList[0] = string.Empty;
                hList[1] = hEnc.GetString(pnData);
            }
            else if (end + 2 > pnData.Length)
            {
                // 圧縮方式のバイトが無ければテキストは読めない
                return null;
            }
            else
            {
                // Example: with the zero at index 5 in 30 bytes, the key is bytes 0 to 4 and bytes
                // 7 to 29 (23 bytes) are decompressed. With the zero at index 9 in 10 bytes, the
                // branch above already returned null, since 11 > 10.
                var key = new byte[end];
                // Skips the separator and the method byte.
                var input = new byte[pnData.Length - end - 2];
                Buffer.BlockCopy(pnData, 0, key, 0, key.Length);
                Buffer.BlockCopy(pnData, end + 2, input, 0, input.Length);

                hList[0] = hEnc.GetString(key);
                hList[1] = ZLibCompresser.DecompressText(input);
            }
            return hList;
        }

        /// ---------------------------------------------------------------------------------------------
        public bool CheckCompressedChunk()
        {
            return CheckChunkHeader(pszCompressedTextHeader);
        }
    }
}
