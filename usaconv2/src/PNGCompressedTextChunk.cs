/*
 * Builds and reads zTXt chunks on top of PNGChunk. CreateCompressedTextChunk packs a keyword, a
 * NUL, a method byte and zlib-compressed text into the data and refreshes the CRC. GetKeyword and
 * GetText split the data at its first NUL. The copy constructor takes on another chunk by
 * round-tripping it through its binary form.
 */
using System;
using System.Text;

namespace usaconv2
{
	public class PNGCompressedTextChunk : PNGChunk
	{
		protected readonly string pszCompressedTextHeader = "zTXt";

		public PNGCompressedTextChunk()
		{
			hEnc = Encoding.GetEncoding("UTF-8");
		}

		public PNGCompressedTextChunk(PNGChunk hRHS)
		{
			byte[] buf = hRHS.GetBinary();
			ReadFromBinary(buf, 0);
		}

		public void CreateCompressedTextChunk(string keyword, string text)
		{
			this.pnHeader = hEnc.GetBytes(pszCompressedTextHeader);

			byte[] keywordBuf = hEnc.GetBytes(keyword);
			byte[] textBuf = ZLibCompresser.CompressText(text);

			//"キーワードNUL圧縮フラグNUL圧縮方式NUL圧縮されたテキスト"
			//今回圧縮方式はゼロ扱い（zlib圧縮のみ） 圧縮フラグはゼロ扱い（今回非圧縮はとりあつかわない）

			//データ長
			nLength = (uint)(keywordBuf.Length + 2 + textBuf.Length);
			// For a 5-byte keyword and 20 compressed bytes, the length is 5 + 2 + 20 = 27.
			pnData = new Byte[nLength];

			int readOffset = 0;
			Buffer.BlockCopy(keywordBuf, 0, pnData, readOffset, keywordBuf.Length);
			readOffset += keywordBuf.Length;
			// The two skipped bytes stay zero from the new array, so they act as the NUL separator
			// and as compression method 0.
			readOffset += 2;		//NUL + Zlib圧縮 （PNG規格で決められている）
			Buffer.BlockCopy(textBuf, 0, pnData, readOffset, textBuf.Length);
			readOffset += textBuf.Length;

			SetCRC32();
		}

		public string GetKeyword()
		{
			int nullIndex;
			// If there is no NUL, all the data is taken as the keyword.
			int keywordLength = pnData.Length;
			for (nullIndex = 0; nullIndex < pnData.Length; nullIndex++) {
				if (pnData[nullIndex] == 0) {
					keywordLength = nullIndex;
					break;
				}
			}

			//NUL 抜きで返す
			byte[] buf = new Byte[keywordLength];
			Buffer.BlockCopy(pnData, 0, buf, 0, keywordLength);
			string s = hEnc.GetString(buf);

			return s;
		}

		public string[] GetText()
		{
			string[] str = new string[2];

			//キーワードテキストの終了文字を探す
			int nullIndex = -1;

			int i;
			for (i = 0; i < pnData.Length; i++) {
				if (pnData[i] == 0) {
					nullIndex = i;
					break;
				}
			}

			//このまま見つからんかったら全部素テキストやし
			if (nullIndex < 0) {
				// When there is no NUL, the keyword is empty and all the data is decoded as plain,
				// uncompressed text.
				str[0] = string.Empty;
				str[1] = hEnc.GetString(pnData);

			} else if (nullIndex + 2 > pnData.Length) {
				//圧縮方式のバイトが無ければテキストは読めない
				return null;
			} else {
				// For data "ab\0\0xyz", nullIndex is 2, so the keyword gets 2 bytes and the
				// compressed part gets the 3 bytes from index 4.
				byte[] keyword = new Byte[nullIndex];
				// This skips the NUL and the method byte.
				byte[] data = new Byte[pnData.Length - nullIndex - 2];	//2 = prefix

				Buffer.BlockCopy(pnData, 0, keyword, 0, keyword.Length);
				Buffer.BlockCopy(pnData, nullIndex + 2, data, 0, data.Length);

				str[0] = hEnc.GetString(keyword);
				str[1] = ZLibCompresser.DecompressText(data);
			}

			return str;
		}

		public bool CheckCompressedChunk()
		{
			return CheckChunkHeader(pszCompressedTextHeader);
		}
	}

}
