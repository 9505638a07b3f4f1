/*
 * Models one PNG chunk as a length, a four-byte type, data and a CRC, and converts it to and from
 * raw bytes. ReadFromBinary parses a chunk at an offset in a buffer, and GetBinary lays it back
 * out in file order. Setting Data recomputes the length and the CRC from the current type bytes,
 * so the type must be set first. The CRC array is held reversed relative to the file, and both
 * reading and writing reverse it, so a chunk that is read and written back keeps its CRC bytes.
 * ReadFromBinary returns true on failure.
 */
using System;
using System.Text;
using System.Linq;

namespace usaconv2
{
	public class PNGChunk
	{
		protected Encoding hEnc;			// 文字列のエンコーディング

		protected UInt32 nLength;			// data フィールドのバイト数（ヘッダとcrcを除く）
		protected Byte[] pnHeader;			// 4byte. チャンクタイプ識別名なので、テキストに
		protected Byte[] pnData;			// 複雑なデータそのもの

		protected Byte[] pnCRC;				// 上２つのデータから計算される4byteの誤り訂正地

		public int TotalSize {
			get { return GetSize(); }
			private set { ; }
		}

		public string Header {
			get { return hEnc.GetString(pnHeader); }
			set { pnHeader = hEnc.GetBytes(value); }
		}

		// データを差し替えたらデータ長とCRCも計算し直す（ヘッダを先に設定しておくこと）
		public byte[] Data {
			get { return pnData; }
			set { pnData = value; nLength = (uint)value.Length; SetCRC32(); }
		}

		//----------------------------------------------------------------------
		// コンストラクタ

		public PNGChunk()
		{
			hEnc = Encoding.GetEncoding("UTF-8");
		}

		public PNGChunk(string tag, byte[] data)
		{
			hEnc = Encoding.GetEncoding("UTF-8");

			//ヘッダとデータを突っ込んでおく
			//データ長とCRCは Data の設定で自動計算
			this.Header = tag;
			this.Data = data;
		}

		/// <summary>
		/// このチャンクのトータルサイズを返す
		/// </summary>
		protected int GetSize()
		{
			// The leading 4 is the length field, so 13 data bytes give 4 + 4 + 13 + 4 = 25. The
			// type, data and CRC arrays must all be set before this is called.
			int len = 4 + pnHeader.Length + pnData.Length + pnCRC.Length;
			return len;
		}

		protected void SetCRC32()
		{
			// The CRC covers the type and the data but not the length field; GetDebugString hashes
			// the same bytes.
			byte[] buf = new Byte[pnHeader.Length + pnData.Length];
			Buffer.BlockCopy(pnHeader, 0, buf, 0, pnHeader.Length);
			Buffer.BlockCopy(pnData, 0, buf, pnHeader.Length, pnData.Length);

			this.pnCRC = CRC32.GetCRC32(buf);
		}

		/// <summary>
		/// ヘッダ情報判定
		/// </summary>
		public bool CheckChunkHeader(string tag)
		{
			byte[] pnTag = hEnc.GetBytes(tag);

			bool r = true;
			// Any difference in length returns false before bytes are compared, so a tag matches
			// only a header of the same size that is equal byte for byte.
			if (pnHeader.Length != pnTag.Length) {
				r = false;
				return r;
			}
			for (int i = 0; i < pnHeader.Length; i++) {
				if (pnHeader[i] != pnTag[i]) {
					r = false;
					return r;
				}
			}

			return r;
		}

		/// <summary>
		/// デバッグ文字列用のCRC計算を実行する。ファイル出力用じゃないので注意
		/// </summary>
		public string GetDebugString()
		{
			//ヘッダ＋データ
			byte[] buf = new Byte[pnHeader.Length + pnData.Length];
			Buffer.BlockCopy(pnHeader, 0, buf, 0, pnHeader.Length);
			Buffer.BlockCopy(pnData, 0, buf, pnHeader.Length, pnData.Length);

			byte[] pnCalc = CRC32.GetCRC32(buf);
			// OCRC shows the stored CRC and CCRC shows one recomputed from the current type and
			// data.
			uint crc1 = BitConverter.ToUInt32(pnCalc, 0);
			uint crc2 = BitConverter.ToUInt32(pnCRC, 0);

			Encoding hEnc = Encoding.GetEncoding("UTF-8");

			StringBuilder sb = new StringBuilder();
			sb.AppendFormat("{0}:  {1}    OCRC=0x{2:X08}  CCRC=0x{3:X08}"
				, hEnc.GetString(pnHeader), this.nLength, crc2, crc1);

			string buf2 = sb.ToString();
			return buf2;
		}

		/// <summary>
		/// このチャンク情報を元にバイナリにする
		/// </summary>
		public byte[] GetBinary()
		{
			int len = GetSize();

			byte[] pnBuf = new Byte[len];
			int offset = 0;

			// PNGはビッグエンディアンなので反転して書く
			var l = BitConverter.GetBytes(this.nLength);
			// Reverse turns BitConverter's little-endian bytes into big-endian on a little-endian
			// host, so a length of 13 is written as 00 00 00 0D. The CRC written further down is
			// reversed the same way, which undoes the reversal that ReadFromBinary applies.
			Buffer.BlockCopy(l.Reverse().ToArray(), 0, pnBuf, offset, l.Length);
			offset += l.Length;

			//ヘッダ
			Buffer.BlockCopy(pnHeader, 0, pnBuf, offset, pnHeader.Length);
			offset += pnHeader.Length;

			//本体
			Buffer.BlockCopy(pnData, 0, pnBuf, offset, pnData.Length);
			offset += pnData.Length;

			//CRC
			Buffer.BlockCopy(pnCRC.Reverse().ToArray(), 0, pnBuf, offset, pnCRC.Length);
			offset += pnCRC.Length;

			return pnBuf;
		}


		/// <summary>
		/// バイナリからデータのみを取り出してくる。読み込んだデータがちゃんと壊れてないかチェックする
		/// </summary>
		public bool ReadFromBinary(byte[] buf, int offset)
		{
			int readOffset = offset;
			int readRemain = 0;

			// 4byte. データ長
			byte[] pnLengthBuf = new Byte[4];

			readRemain = readOffset + pnLengthBuf.Length;
			// Too few bytes left for the length field counts as failure, and the chunk's fields
			// are left unchanged.
			if (readRemain > buf.Length) {
				return true;
			}

			Buffer.BlockCopy(buf, readOffset, pnLengthBuf, 0, pnLengthBuf.Length);

			// PNGはビッグエンディアンなので反転して読む
			pnLengthBuf = pnLengthBuf.Reverse().ToArray();
			this.nLength = BitConverter.ToUInt32(pnLengthBuf, 0);

			//ペイロードサイズ含めて、残りがファイルに足りない
			readOffset = readRemain;
			// The 4+4 covers the type and CRC fields. The sum is taken as long so that a length of
			// 2^31 or more can't go negative and pass this check.
			if ((long)readOffset + nLength + 4 + 4 > buf.Length) {
				return true;
			}

			//ヘッダを読み直し
			// 4byte. チャンクタイプ
			this.pnHeader = new Byte[4];
			Buffer.BlockCopy(buf, readOffset, this.pnHeader, 0, this.pnHeader.Length);
			readOffset += this.pnHeader.Length;

			// nLength has passed the bounds check above, so these bytes lie within what remains of
			// buf.
			this.pnData = new Byte[nLength];
			Buffer.BlockCopy(buf, readOffset, this.pnData, 0, this.pnData.Length);
			readOffset += this.pnData.Length;

			// 4 byte
			this.pnCRC = new Byte[4];
			Buffer.BlockCopy(buf, readOffset, this.pnCRC, 0, this.pnCRC.Length);

			// PNGはビッグエンディアンなので反転して保持する
			this.pnCRC = this.pnCRC.Reverse().ToArray();

			return false;
		}

	}

}
