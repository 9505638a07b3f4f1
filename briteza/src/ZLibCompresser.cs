/*
 * Compresses and decompresses byte arrays and UTF-8 text with System.IO.Compression.DeflateStream,
 * which reads and writes raw Deflate data without a zlib header or checksum. The text methods only
 * convert between a string and UTF-8 bytes and pass the work to CompressBinary and
 * DecompressBinary. So CompressText followed by DecompressText returns the original string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.IO.Compression;

namespace briteza
{
    /// <summary>
    /// ＺＬｉｂ圧縮／解凍クラス
    /// </summary>
    public static class ZLibCompresser
    {
        /// <summary>
        /// ＵＴＦ８文字列を圧縮する
        /// </summary>
        /// <param name="source">ＵＴＦ８文字列</param>
        /// <returns>圧縮されたバイナリデータ配列</returns>
        public static byte[] CompressText(string source)
        {
            Encoding encUtf8 = Encoding.GetEncoding("UTF-8");
            // GetBytes writes no byte-order mark, so the compressed data holds only the
            // characters' UTF-8 bytes. A null source throws here.
            Byte[] pnSrcbuf = encUtf8.GetBytes(source);

            Byte[] pnDstbuf = CompressBinary(pnSrcbuf);

            return pnDstbuf;
        } // CompressText

        /// <summary>
        /// バイナリ情報を圧縮する
        /// </summary>
        /// <param name="pnSourceBuf">圧縮対象バッファ</param>
        /// <returns>圧縮されたバイナリ情報</returns>
        public static byte[] CompressBinary(byte[] pnSourceBuf)
        {
            // 必要なサイズの出力用ストリームを作成する
            System.IO.MemoryStream msDest = new System.IO.MemoryStream();

            // 出力用ストリームにＺＬｉｂストリームを作成する
            System.IO.Compression.DeflateStream zlibDest = new System.IO.Compression.DeflateStream(msDest, System.IO.Compression.CompressionMode.Compress);

            // ＺＬｉｂストリームに圧縮対象を書き込んでＺＬｉｂデータを作る
            zlibDest.Write(pnSourceBuf, 0, pnSourceBuf.Length);

            // ＺＬｉｂストリームを閉じる
            zlibDest.Close();

            // ストリームをバイト配列化する
            byte[] pnDestBuf = msDest.ToArray();

            // ストリームを閉じ
            msDest.Close();

            // The bytes are complete only because the deflate stream was closed before ToArray,
            // which flushes its last block. That close also closes msDest, and ToArray still
            // returns the written bytes from a closed MemoryStream.
            return pnDestBuf;
        } // CompressBinary

        /// <summary>
        /// 圧縮されたバイナリを解凍する
        /// </summary>
        /// <param name="source">圧縮されたバイナリ</param>
        /// <returns>解凍された結果のバイナリ情報</returns>
        public static byte[] DecompressBinary(byte[] source)
        {
            // ソースバイナリからメモリストリームを作成
            MemoryStream msSrc = new System.IO.MemoryStream(source);

            // ＺＬｉｂストリームを作る
            DeflateStream zlibSrc = new DeflateStream(msSrc, CompressionMode.Decompress);

            bool continueRead = true;
            uint totalSize = 0;
            // readBuf is reused for every read of up to 1 MiB, so each filled part is copied into
            // its own array before the next Read overwrites it.
            byte[] readBuf = new byte[1024 * 1024];
            List<byte[]> block = new List<byte[]>();
            int readSize;
            byte[] readBlockBuf;
            while (continueRead)
            {
                // Read may return fewer bytes than asked for, and only a return of 0 ends the
                // loop. For 2.5 MiB of output, reads of 1048576, 1048576 and 524288 bytes followed
                // by 0 give a totalSize of 2621440. Malformed input ends in the exception
                // DeflateStream throws.
                readSize = zlibSrc.Read(readBuf, 0, readBuf.Length);
                if (readSize > 0)
                {
                    readBlockBuf = new byte[readSize];
                    System.Buffer.BlockCopy(readBuf, 0, readBlockBuf, 0, readSize);
                    block.Add(readBlockBuf);
                    totalSize += (uint)readSize;
                }
                else
                {
                    continueRead = false;
                }
            } // while

            // ストリームを閉じる
            zlibSrc.Close();
            msSrc.Close();

            // 解凍したデータを返す
            byte[] decompressedBinary = new byte[totalSize];
            // The chunks are joined in read order into one array sized exactly to totalSize.
            int destPos = 0;
            foreach (byte[] buf in block)
            {
                System.Buffer.BlockCopy(buf, 0, decompressedBinary, destPos, buf.Length);
                destPos += buf.Length;
            }

            return decompressedBinary;
        } // DecompressBinary

        /// <summary>
        /// 圧縮されたバイナリを解凍して、Utf８文字列として返す
        /// </summary>
        /// <param name="source">圧縮されたバイナリ情報</param>
        /// <returns>Utf８文字列</returns>
        public static string DecompressText(byte[] source)
        {
            byte[] pbDecompressed = DecompressBinary(source);

            // ＵＴＦ－８のバイト配列を文字変換
            Encoding encUtf8 = Encoding.GetEncoding("UTF-8");
            // Byte sequences that are not valid UTF-8 become U+FFFD through this encoding's
            // default replacement fallback instead of throwing.
            string retvalWideString = encUtf8.GetString(pbDecompressed);

            return retvalWideString;
        } // DecompressText

    } // ZLibCompresser
}
