using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace briteza
{
	/// <summary>
	/// PNGファイルクラス
	/// </summary>
	public class PNGFile {

		/// <summary>
		/// PNGファイルヘッダバッファ長
		/// </summary>
		protected const int nPNGFileHeaderBufLength = 8;

		/// <summary>
		/// 文字エンコーディングタイプ
		/// </summary>
		protected System.Text.Encoding hEnc;

		/// <summary>
		/// ＰＮＧファイルのパス
		/// </summary>
		protected string pszMasterPNGFilePath;

		/// <summary>
		/// PNGファイルヘッダ
		/// </summary>
		protected byte[] pnPNGHeader = new byte[nPNGFileHeaderBufLength];

		/// <summary>
		/// ＰｋＬチャンクリスト
		/// </summary>
		protected List<PNGChunk> hListChunks;

		/// <summary>
		/// ウォーターマークが入っているかどうか
		/// </summary>
		protected bool flgEnableWatermark;

		/// <summary>
		/// コンストラクタ
		/// </summary>
		public PNGFile() {
			hEnc = Encoding.GetEncoding("UTF-8");
			hListChunks = new List<PNGChunk>();
			flgEnableWatermark = false;
		}

		/// <summary>
		/// ファイルから初期化する
		/// </summary>
		/// <param name="path"></param>
		public bool ReadFromFile(string path) {
			pszMasterPNGFilePath = path;
			byte[] buf = File.ReadAllBytes(pszMasterPNGFilePath);
			bool result = ReadFromBuf(buf);
			return result;
		}

		/// <summary>
		/// バッファから初期化する
		/// </summary>
		/// <param name="buf"></param>
		public bool ReadFromBuf(byte[] buf) {

			// Returns true on error, false on success. A buffer shorter than the 8-byte signature
			// is an error and leaves the chunk list untouched.
			int pos = 0;
			int copysize = pnPNGHeader.Length;
			int end = pos + copysize;
			if (end > buf.Length) {
				return true;
			}
			Buffer.BlockCopy(buf, pos, pnPNGHeader, 0, copysize);
			pos = end;

			// Chunks are read back to back until the buffer ends. Chunks read before a failing one
			// stay in hListChunks, and the list is not cleared first, so calling this twice
			// appends to the earlier chunks.
			while (pos < buf.Length) {
				PNGChunk chunk = new PNGChunk();
				bool bErr = chunk.ReadFromBinary(buf, pos);
				if (bErr) {
					return true;
				}
				pos += chunk.TotalSize;
				hListChunks.Add(chunk);
			}

			return false;
		}

		/// <summary>
		/// チャンク全体をバッファにして返します。
		/// </summary>
		/// <returns></returns>
		public byte[] GetPNGBuf() {
			// The output is the stored 8-byte header followed by each chunk's binary in list
			// order. The header is written back as read, not regenerated.
			MemoryStream ms = new MemoryStream();
			BinaryWriter wr = new BinaryWriter(ms);
			wr.Write(pnPNGHeader);
			foreach (var chunk in hListChunks) {
				wr.Write(chunk.GetBinary());
			}
			wr.Close();
			byte[] buf = ms.ToArray();
			ms.Close();
			return buf;
		}

		/// <summary>
		/// PNGファイルに書きだす
		/// </summary>
		/// <param name="pszWriteFilePath"></param>
		public void WritePNGFile(string pszWriteFilePath) {
			File.WriteAllBytes(pszWriteFilePath, GetPNGBuf());
		}

		/// <summary>
		/// 開始タグ
		/// </summary>
		public static readonly string PNGChunkHeader_GenStart = "IHDR";
		/// <summary>
		/// 終了タグ
		/// </summary>
		public static readonly string PNGChunkHeader_GenFinish = "IEND";
		/// <summary>
		/// 画像データタグ
		/// </summary>
		public static readonly string PNGChunkHeader_GenImageData = "IDAT";
		/// <summary>
		/// 非圧縮テキストタグ
		/// </summary>
		public static readonly string PNGChunkHeader_ExtPlaneText = "tTXt";
		/// <summary>
		/// 圧縮テキストタグ
		/// </summary>
		public static readonly string PNGChunkHeader_ExtCompressedText = "zTXt";
		/// <summary>
		/// USAConvデータ本体
		/// </summary>
		public static readonly string PNGChunkHeader_PriUSAConvTable = "usCt";
		/// <summary>
		/// USAConvデータ詳細
		/// </summary>
		public static readonly string PNGChunkHeader_PriUSAConvData = "usCd";

		/// <summary>
		/// PNGFileの標準統合対象リスト
		/// </summary>
		/// <returns></returns>
		public static List<string> GetStandardReUnionTagList() {
			List<string> listTags = new List<string>();

			listTags.Add(PNGChunkHeader_GenStart);
			listTags.Add(PNGChunkHeader_GenImageData);
			listTags.Add(PNGChunkHeader_GenFinish);

			return listTags;
		}
		/// <summary>
		/// チャンクを整理します。
		/// </summary>
		public void ReUnion() {
			string[] ppszEnableTags = GetStandardReUnionTagList().ToArray();
			ReUnion(ppszEnableTags);
		}

		/// <summary>
		/// チャンクを整理します。一部のチャンクだけを返還したい場合はこちら
		/// </summary>
		/// <param name="ppszEnableTags"></param>
		public void ReUnion(string [] ppszEnableTags) {

			// Consecutive IDAT chunks are merged into one. For example, IDATs with data of 100 and
			// 50 bytes become a single IDAT of 150 bytes, placed where the first one stood. The
			// merged chunk is only emitted when a non-IDAT chunk follows, so a list that ends in
			// IDATs drops them.
			bool flgOutPutIDAT = false;
			List<PNGChunk> listChunks = new List<PNGChunk>();
			int nIDATSize = 0;
			List<byte[]> listIDATBufs = new List<byte[]>();
			foreach (var chunk in hListChunks) {

				bool flgEnableChunk = false;
				foreach (var tag in ppszEnableTags) {
					bool flgMatch = chunk.CheckChunkHeader(tag);
					if (flgMatch) {
						flgEnableChunk = true;
						break;
					}
				}

				//IDAT結合処理
				bool flgCurrentDataIDAT = chunk.CheckChunkHeader(PNGChunkHeader_GenImageData);

				// When the run of IDATs ends, the merged chunk goes out first and the current
				// chunk follows it if its tag is enabled. The buffers and size are then reset, so a
				// second IDAT run is merged on its own.
				if (flgOutPutIDAT) {
					if (flgCurrentDataIDAT) {
						byte[] pnBuf =  chunk.Data;
						listIDATBufs.Add(pnBuf);
						nIDATSize += pnBuf.Length;
					}else{
						flgOutPutIDAT = false;
						byte[] pnBuf = new byte[nIDATSize];
						int pos = 0;
						foreach (var buf in listIDATBufs) {
							Buffer.BlockCopy(buf, 0, pnBuf, pos, buf.Length);
							pos += buf.Length;
						}
						PNGChunk newChunk = new PNGChunk(PNGChunkHeader_GenImageData, pnBuf);
						listChunks.Add(newChunk);
						listIDATBufs = new List<byte[]>();
						nIDATSize = 0;
						if (flgEnableChunk) {
							listChunks.Add(chunk);
						}
					}
				} else {
					if (flgCurrentDataIDAT) {
						byte[] pnBuf =  chunk.Data;
						listIDATBufs.Add(pnBuf);
						nIDATSize += pnBuf.Length;
						flgOutPutIDAT = true;
					} else if (flgEnableChunk) {
						listChunks.Add(chunk);
					}
				}
			}
			// Chunks whose tag is not in ppszEnableTags are discarded. The default list keeps only
			// IHDR, IDAT and IEND.
			hListChunks = listChunks;
		}

		/// <summary>
		/// チャンクを挿し込みます。
		/// </summary>
		/// <param name="phChunks"></param>
		public void AppendChunks(PNGChunk [] phChunks) {
			// Pushing and then popping reverses the array, and each chunk is inserted just before
			// the current last element. The net result is that the chunks stand in reverse of their
			// given order in front of the final chunk (normally IEND): the first one given ends up
			// just before it. USAConvPNGFile reads the table there and the data chunks backwards
			// from it. An empty chunk list makes the index -1 and throws.
			Stack<PNGChunk> hStack = new Stack<PNGChunk>();
			foreach(PNGChunk chunk in phChunks){
				hStack.Push(chunk);
			}
			while (hStack.Count > 0) {
				PNGChunk chunk = hStack.Pop();
				hListChunks.Insert(hListChunks.Count - 1, chunk);
			}
		}

	}
}
