/*
 * Recognises PNGs that carry embedded StudioXML data and recovers that data as files or text.
 * ParsePNGFileType looks at the chunk just before the last one (normally IEND), snapshots the
 * chunk list into phChunks, and sorts the file into a Ver1.0 zTXt layout or a Ver2.0 usCt layout.
 * Deconvert, GetStudioXMLText and GetStudioExXMLText each call it first, because every later step
 * indexes phChunks from its end. Ver2.0 data chunks are read backwards from the table chunk, which
 * is the order AppendChunks produces. Failures are shown through ErrorMessage and returned as true
 * or as an empty string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace briteza
{
	/// <summary>
	/// USAConv.pngファイル
	/// </summary>
	public class USAConvPNGFile : PNGFile
	{
		/// <summary>
		/// StudioXMLのサイズ
		/// </summary>
		protected uint nStudioXMLSize;

		/// <summary>
		/// 解析対象のチャンク配列
		/// </summary>
		protected PNGChunk[] phChunks;

		/// <summary>
		/// USAConv.pngファイル種別一覧
		/// </summary>
		public enum EUSAConvPNGFileType{
			
			/// <summary>
			/// 不明
			/// </summary>
			Unknown = 0,

			/// <summary>
			/// USAConv Ver1.0.0.0 ウォーターマーク無し
			/// </summary>
			USAConv2Ver100noWatermark = 1,
			/// <summary>
			/// USAConv Ver1.0.0.0 ウォーターマーク有り
			/// </summary>
			USAConv2Ver100withWatermark,
			
			/// <summary>
			/// USAC
			/// </summary>
			USAConv2Ver200STD,
		};

		/// <summary>
		/// StudiXのPNGセーブの場合のプリセット出力パスを返却します
		/// </summary>
		/// <returns></returns>
		public string GetPresetOutputFilePath() {
			// Everything from the first dot on is dropped, so "a.b.png" gives "a"; a name with no
			// dot makes pos -1 and Substring throws.
			string filename = Path.GetFileName(pszMasterPNGFilePath);
			int pos = filename.IndexOf(".");
			filename = filename.Substring(0, pos);
			string outputfilename = string.Format("{0}.preset", filename);
			outputfilename = Path.GetDirectoryName(pszMasterPNGFilePath) + @"\" + outputfilename;
			return outputfilename;
		}
	
		/// <summary>
		/// StudiXのPNGセーブの場合の拡張プリセット出力パスを返却します。
		/// </summary>
		/// <returns></returns>
		public string GetExtPresetOutputFilePath() {
			string filename = Path.GetFileName(pszMasterPNGFilePath);
			int pos = filename.IndexOf(".");
			filename = filename.Substring(0, pos);
			// The same stem as the preset path is used, with ".preset.expreset.xml" appended.
			string outputfilename = string.Format("{0}.preset.expreset.xml", filename);
			outputfilename = Path.GetDirectoryName(pszMasterPNGFilePath) + @"\" + outputfilename;
			return outputfilename;
		}

		/// <summary>
		/// ReadFromFile must have filled hListChunks and the path first; with fewer than two
		/// chunks, the Length - 2 index throws.
		/// </summary>
		protected EUSAConvPNGFileType ParsePNGFileType() {
			EUSAConvPNGFileType eFileType = EUSAConvPNGFileType.Unknown;
			// The table check only ever sets this flag to true, so it is reset here and a repeated
			// parse does not keep a stale value.
			flgEnableWatermark = false;
			phChunks = hListChunks.ToArray();
			// Despite its name, bErr is true when the chunk matches, here meaning a zTXt chunk.
			bool bErr = phChunks[phChunks.Length - 2].CheckChunkHeader(PNGFile.PNGChunkHeader_ExtCompressedText);
			if (bErr) {

				PNGCompressedTextChunk serial = new PNGCompressedTextChunk(phChunks[phChunks.Length - 2]);
				string[] ppsz = serial.GetText();
				if (ppsz == null) {
					return EUSAConvPNGFileType.Unknown;
				}
				// The text's first element must be the keyword, and the second is the table line
				// checked below.
				if (ppsz[0] != "USAConvTable") {
					return EUSAConvPNGFileType.Unknown;
				}
				bErr = CheckInsidePNGFileTableVer100(ppsz[1]);
				if (bErr) {
					return EUSAConvPNGFileType.Unknown;
				}

				if (flgEnableWatermark) {
					eFileType = EUSAConvPNGFileType.USAConv2Ver100withWatermark;
				}else{
					eFileType = EUSAConvPNGFileType.USAConv2Ver100noWatermark;
				}
			}
			// A chunk has only one header, so at most one of the two checks can match; a usCt
			// chunk marks Ver2.0.
			bErr = phChunks[phChunks.Length - 2].CheckChunkHeader(PNGFile.PNGChunkHeader_PriUSAConvTable);
			if (bErr) {
				eFileType = EUSAConvPNGFileType.USAConv2Ver200STD;
			}
			return eFileType;
		}

		/// <summary>
		/// ファイル内部のセクションを消去します。
		/// </summary>
		/// <param name="nCount"></param>
		protected void RemoveInsideFileSection(int nCount) {
			// The chunk list is rebuilt from the phChunks snapshot without any zTXt, usCt or usCd
			// chunk, so the original list is replaced and callers that still need it must save it
			// first.
			hListChunks = new List<PNGChunk>();
			foreach (PNGChunk chunk in phChunks) {
				bool flgDel = chunk.CheckChunkHeader(PNGFile.PNGChunkHeader_ExtCompressedText);
				bool flgDel2 = chunk.CheckChunkHeader(PNGFile.PNGChunkHeader_PriUSAConvTable);
				bool flgDel3 = chunk.CheckChunkHeader(PNGFile.PNGChunkHeader_PriUSAConvData);
				if (!(flgDel || flgDel2 || flgDel3)) {
					hListChunks.Add(chunk);
				}
			}
			phChunks = hListChunks.ToArray();
		}

		/// <summary>
		/// コンバートしたUSAConvPNGファイルをデコンバートします。
		/// </summary>
		/// <returns></returns>
		public bool Deconvert(string pszOptionalOutputDirectory) {

			EUSAConvPNGFileType eType = ParsePNGFileType();
			if (eType == EUSAConvPNGFileType.Unknown) {
				ErrorMessage.ShowErrorMessage("処理対象外のファイルです。");
				// As in the other methods here, true means failure.
				return true; //エラー終了
			}
				
			bool bErr = false;
			switch( eType ){
			case EUSAConvPNGFileType.USAConv2Ver100noWatermark:
			case EUSAConvPNGFileType.USAConv2Ver100withWatermark:
				bErr = DeConvertVer100(eType, pszOptionalOutputDirectory);
				break;
			case EUSAConvPNGFileType.USAConv2Ver200STD:
				bErr = DeconvertVer200(pszOptionalOutputDirectory);
				break;
			default:
				bErr = true;
				break;
			}
			if (bErr) {
                return true;
            }

			// The completion message is shown only after the chosen conversion returns false.
			ErrorMessage.ShowCMPL();
			return false;
		}

		/// <summary>
		/// The line must split on '/' into exactly three fields. For
		/// "x/usaconv2:C1:W/T0:S1234:XMLwP" the watermark flag becomes true and nStudioXMLSize is
		/// parsed from "1234", so the method returns false. Any other shape returns true, which
		/// marks the file as Unknown.
		/// </summary>
		protected bool CheckInsidePNGFileTableVer100(string pszFieldLine) {
			string[] ppszArray1 = pszFieldLine.Split('/');
			if (ppszArray1.Length != 3) {
				return true;
			}
			string [] ppszArray2 =  ppszArray1[1].Split(':');
			if (ppszArray2.Length < 2) {
				return true;
			}
			if (ppszArray2[0] != "usaconv2") {
				return true;
			}
			// This index and the ones on 'T' and 'S' below need non-empty parts.
			if (ppszArray2[1][0] != 'C') {
				return true;
			}
			// Every 'C' is removed and the rest is parsed; Ver1.0 allows exactly one embedded
			// file.
			int nFileNum = InlineParser.ToInt(ppszArray2[1].Replace("C", ""));
			if (nFileNum != 1) {
				return true;
			}
			if (ppszArray2.Length == 3) {
				int ncheck = ppszArray2[2].IndexOf("W");
				if (ncheck >= 0) {
					flgEnableWatermark = true;
				}
			}
			ppszArray2 = ppszArray1[2].Split(':');
			if (ppszArray2.Length != 3) {
				return true;
			}
			if (ppszArray2[0][0] != 'T') {
				return true;
			}
			if (ppszArray2[1][0] != 'S') {
				return true;
			}
			this.nStudioXMLSize = InlineParser.ToUInt(ppszArray2[1].Replace("S", ""));
			// The type tag must agree with the watermark flag: a "W" in the second field requires
			// "XMLwP" and its absence requires "XML".
			string filetype = flgEnableWatermark ? "XMLwP" : "XML";
			if ( ppszArray2[2] != filetype ) {
				return true;
			}
			return false;
		}

		/// <summary>
		/// スタジオXMLから作るPNGのファイル名に付けるタイトルを返却します。ファイル名に使えない文字
		/// （パス区切りも）は '_' にするので、PNGはセーブの隣に出力されます。
		/// </summary>
		public static string GetFileNameTitle(string pszTitle) {
			// The characters of both sets are split on and joined back with '_', so "a/b:c"
			// becomes "a_b_c" and "a<>b" becomes "a__b".
			return string.Join("_", pszTitle.Split(Path.GetInvalidFileNameChars().Union("\\/:*?\"<>|").ToArray()));
		}

		/// <summary>
		/// ＰＮＧファイルからStudioXMLファイルへのファイルパスを作ります。
		/// </summary>
		/// <param name="pszOptionalOutputDirectory">任意変更可能な出力ディレクトリ</param>
		/// <returns></returns>
		public string GetStudioXMLOutputFilePath(string pszOptionalOutputDirectory) {

			const int nDivNum = 3;
			string filename = pszMasterPNGFilePath;
			bool flgCheck = true;
			int pos;
			//拡張子を全部外す。
			while (flgCheck) {
				// The first pass also drops the directory. Looping until no dot is left strips
				// stacked extensions, so "usa_001_abc.png.bak" ends as "usa_001_abc".
				filename = Path.GetFileNameWithoutExtension(filename);
				pos = filename.IndexOf(".");
				if (pos < 0) {
					flgCheck = false;
				}
			}
			string[] ppszArray1 = filename.Split('_');
			// Names with fewer than three '_' parts are padded with "XX", so "usa" yields
			// "SaveData_XX_XX.xml" and "usa_001_abc" yields "SaveData_001_abc.xml"; parts after
			// the third are ignored.
			if (ppszArray1.Length < nDivNum) {
				string[] ppszNewArray1 = ppszArray1;
				ppszArray1 = new string[nDivNum];
				int cpysize = 0;
				for (; cpysize < ppszNewArray1.Length; cpysize++) {
					ppszArray1[cpysize] = ppszNewArray1[cpysize];
				}
				for (; cpysize < ppszArray1.Length; cpysize++) {
					ppszArray1[cpysize] = "XX";
				}
			}
			string outputfilename = string.Format("SaveData_{0}_{1}.xml", ppszArray1[1], ppszArray1[2]);
			if (pszOptionalOutputDirectory != null) {
				outputfilename = pszOptionalOutputDirectory+@"\" + outputfilename;
			}else{
				outputfilename = Path.GetDirectoryName(pszMasterPNGFilePath) + @"\" + outputfilename;
			}
			return outputfilename;
		}

		
		/// <summary>
		/// The StudioXML text sits one chunk before the table, at Length - 3.
		/// </summary>
		protected bool DeConvertVer100(EUSAConvPNGFileType eFileType, string pszOptionalOutputDirectory) {

			bool bErr = phChunks[phChunks.Length - 2 - 1].CheckChunkHeader(PNGFile.PNGChunkHeader_ExtCompressedText);
			if (!bErr) {
				ErrorMessage.ShowErrorMessage("変換可能なファイルではありません。");
				return true; //エラー終了
			}
			PNGCompressedTextChunk xmlfile = new PNGCompressedTextChunk(phChunks[phChunks.Length - 2 - 1]);
			string [] ppszText = xmlfile.GetText();
			if (ppszText == null || ppszText[0] != "USAConvStudioXML") {
				ErrorMessage.ShowErrorMessage("変換可能なファイルではありません。");
				return true; //エラー終了
			}
			string pszText = ppszText[1];
			string outputfilename = this.GetStudioXMLOutputFilePath(pszOptionalOutputDirectory);

			// Existing files are never overwritten; the method stops before writing anything.
			bErr = File.Exists(outputfilename);
			if (bErr) {
				ErrorMessage.ShowErrorMessage("出力ファイルと同一名称のファイルがあるため処理を中止しました。");
				return true; //エラー終了
			}

			// With a watermark the XML is written unchanged. Without one, the PNG stripped of its
			// embedded chunks is re-encoded as base64 and put back into the XML.
			if( eFileType == EUSAConvPNGFileType.USAConv2Ver100withWatermark ){
				File.WriteAllText(outputfilename, pszText, hEnc);
			}else{
				//タグを外して再出力
				RemoveInsideFileSection(1);

				//出力用バッファサイズを求める
				UInt32 buflength = 0;
				foreach (PNGChunk chunk in phChunks) {
					buflength += (UInt32)chunk.TotalSize;
				}
				// The buffer size is the sum of each chunk's TotalSize plus the 8-byte PNG
				// signature, the same bytes that GetPNGBuf would build.
				buflength += (UInt32)(pnPNGHeader.Length);
			
				//バッファに流し込む
				byte[] buffer = new byte[buflength];
				int pos = 0;
				Buffer.BlockCopy(pnPNGHeader, 0, buffer, pos, pnPNGHeader.Length);
				pos += pnPNGHeader.Length;
			
				for (int i = 0; i < phChunks.Length; i++) {
					byte[] buf = phChunks[i].GetBinary();
					Buffer.BlockCopy(buf, 0, buffer, pos, buf.Length);
					pos += buf.Length;
				}
				string PNGDBase64 = Convert.ToBase64String(buffer);

				//Studio向けへの出力は本体を書き出す。
				string outputText = pszText;
				string holderstr = "</Thumbnail>";
				// The base64 goes directly before the closing tag, so "<Thumbnail></Thumbnail>"
				// becomes "<Thumbnail>BASE64</Thumbnail>". Any text already inside the element
				// stays in front of it.
				int splitpos = outputText.IndexOf(holderstr);
				if (splitpos < 0) {
					ErrorMessage.ShowErrorMessage("変換可能なファイルではありません。");
					return true; //エラー終了
				}
				string preStr = outputText.Substring(0, splitpos);
				string postStr = outputText.Substring(splitpos, outputText.Length-splitpos);
				StringBuilder builder = new StringBuilder();
				builder.Append(preStr);
				builder.Append(PNGDBase64);
				builder.Append(postStr);
				string outputXML = builder.ToString();
			
				File.WriteAllText(outputfilename, outputXML, hEnc);
			}
			return false;
		}

		/// <summary>
		/// Returns the number of embedded files, or -1. For "x/usaconv2:C2/a:S10:b/c:S20:d" the
		/// split gives four fields and C2 equals 4 - 2, so each trailing field is checked and 2 is
		/// returned.
		/// </summary>
		protected int CheckInsidePNGFileTableVer200(string pszFieldLine) {
			string[] ppszArray1 = pszFieldLine.Split('/');
			if (ppszArray1.Length < 2) {
				return -1;
			}
			string[] ppszArray2 = ppszArray1[1].Split(':');
			if (ppszArray2.Length < 2) {
				return -1;
			}
			if (ppszArray2[0] != "usaconv2") {
				return -1;
			}
			if (ppszArray2[1][0] != 'C') {
				return -1;
			}
			int nFileNum = InlineParser.ToInt(ppszArray2[1].Replace("C", ""));
			if (nFileNum == 0) {
				return -1;
			}
			// Tying the count to the number of trailing fields lets callers read field i + 2 for
			// each chunk i without going past the array.
			if (nFileNum != ppszArray1.Length - 2) {
				return -1;
			}
			if (ppszArray2.Length == 3) {
				int ncheck = ppszArray2[2].IndexOf("W");
				if (ncheck >= 0) {
					flgEnableWatermark = true;
				}
			}
			for (int i = 2; i < ppszArray1.Length; i++) {
				ppszArray2 = ppszArray1[i].Split(':');
				if (ppszArray2.Length < 3) {
					return -1;
				}
				// 'S' must be the first character of the second part, and the size after it must
				// not parse to zero.
				if (ppszArray2[1].IndexOf("S") != 0) {
					return -1;
				}
				int nFragmentSize = InlineParser.ToInt(ppszArray2[1].Replace("S", ""));
				if (nFragmentSize == 0) {
					return -1;
				}
			}
			return nFileNum;
		}

		/// <summary>
		/// With chunks [IHDR, IDAT, usCd B, usCd A, usCt, IEND] and a count of 2, the table comes
		/// from index 4, chunk 0 from index 3 (A) and chunk 1 from index 2 (B). Chunk i is checked
		/// against field i + 2 of the table line.
		/// </summary>
		protected bool DeconvertVer200(string pszOptionalOutputDirectory) {

			//---
			//一旦ヘッダーを取得
			//---

			//ヘッダー
			USAConvTableChunk usahead = new USAConvTableChunk(phChunks[phChunks.Length - 2]);
			string pszHeadLine = usahead.GetTableTextLine();
			if (pszHeadLine.Length == 0) {
				ErrorMessage.ShowErrorMessage("変換可能なファイルではありません。");
				return true; //エラー終了
			}
			int nFileNum = CheckInsidePNGFileTableVer200(pszHeadLine);
			if (nFileNum < 0) {
				ErrorMessage.ShowErrorMessage("変換可能なファイルではありません。");
				return true; //エラー終了
			}

			USAConvDataChunk [] hDataChunks = new USAConvDataChunk [nFileNum];
			
			for (int i = 0; i < hDataChunks.Length; i++) {
				int pos = phChunks.Length - 2 - 1 - i;
				bool flgMatch = phChunks[pos].CheckChunkHeader(PNGFile.PNGChunkHeader_PriUSAConvData);
				if (!flgMatch) {
					ErrorMessage.ShowErrorMessage("変換可能なファイルではありません。");
					return true; //エラー終了
				}
				hDataChunks[i] = new USAConvDataChunk(phChunks[pos]);
			}

			string [] ppMetaStrings = pszHeadLine.Split('/');
			for (int i = 0; i < hDataChunks.Length; i++) {
				bool bErr = hDataChunks[i].CheckMetaData(ppMetaStrings[i+2]);
				if (bErr) {
					ErrorMessage.ShowErrorMessage("変換可能なファイルではありません。");
					return true; //エラー終了
				}
			}

			// Every output path is checked before any file is written, so a name clash aborts with
			// no partial output.
			string [] pszOutputPaths = new string [hDataChunks.Length];
			for (int i = 0; i < hDataChunks.Length; i++) {
				string pszOutputPath = hDataChunks[i].GetOutputFilePath(pszMasterPNGFilePath, pszOptionalOutputDirectory);
				bool bErr = File.Exists(pszOutputPath);
				if (bErr) {
					ErrorMessage.ShowErrorMessage("出力ファイルと同一名称のファイルがあるため処理を中止しました。");
					return true; //エラー終了
				}
				pszOutputPaths[i] = pszOutputPath;
			}


			for (int i = 0; i < hDataChunks.Length; i++) {
				hDataChunks[i].WriteFile(pszOutputPaths[i]);
			}

			return false;
		}


		/// <summary>
		/// StudioXMLファイルのテキストを返却します。
		/// </summary>
		/// <returns></returns>
		public string GetStudioXMLText() {

			// The text of every StudioXML-type data chunk is joined in table order; Ver1.0 files
			// go to their own reader.
			EUSAConvPNGFileType eType = ParsePNGFileType();
			if (eType == EUSAConvPNGFileType.Unknown) {
				ErrorMessage.ShowErrorMessage("処理対象外のファイルです。");
				return string.Empty; //エラー終了
			}
			if (eType != EUSAConvPNGFileType.USAConv2Ver200STD) {
				return GetStudioXMLTextVer100(eType);
			}

			//---
			//一旦ヘッダーを取得
			//---

			//ヘッダー
			USAConvTableChunk usahead = new USAConvTableChunk(phChunks[phChunks.Length - 2]);
			string pszHeadLine = usahead.GetTableTextLine();
			if (pszHeadLine.Length == 0) {
				ErrorMessage.ShowErrorMessage("変換可能なファイルではありません。");
				return string.Empty; //エラー終了
			}
			int nFileNum = CheckInsidePNGFileTableVer200(pszHeadLine);
			if (nFileNum < 0) {
				ErrorMessage.ShowErrorMessage("変換可能なファイルではありません。");
				return string.Empty; //エラー終了
			}

			USAConvDataChunk[] hDataChunks = new USAConvDataChunk[nFileNum];
			
			for (int i = 0; i < hDataChunks.Length; i++) {
				int pos = phChunks.Length - 2 - 1 - i;
				bool flgMatch = phChunks[pos].CheckChunkHeader(PNGFile.PNGChunkHeader_PriUSAConvData);
				if (!flgMatch) {
					ErrorMessage.ShowErrorMessage("変換可能なファイルではありません。");
					return string.Empty; //エラー終了
				}
				hDataChunks[i] = new USAConvDataChunk(phChunks[pos]);
			}

			string[] ppMetaStrings = pszHeadLine.Split('/');
			for (int i = 0; i < hDataChunks.Length; i++) {
				bool bErr = hDataChunks[i].CheckMetaData(ppMetaStrings[i + 2]);
				if (bErr) {
					ErrorMessage.ShowErrorMessage("変換可能なファイルではありません。");
					return string.Empty; //エラー終了
				}
			}

			StringBuilder builder = new StringBuilder();
			for (int i = 0; i < hDataChunks.Length; i++) {
				bool flgCheck = hDataChunks[i].CheckUSAConvDataChunkTypeID((int)USAConvDataChunk.EUSAConvDataType.StudioXML);
				if (flgCheck) {
					builder.Append( hDataChunks[i].GetStudioXMLText() );
				}
			}
			string outputText = builder.ToString();
			return outputText;
		}


		/// <summary>
		/// Ver1.0 のStudioXMLファイルのテキストを返却します。DeConvertVer100 が書き出すものと同じく、
		/// ウォーターマーク無しならPNG画像を Thumbnail に戻します。
		/// </summary>
		protected string GetStudioXMLTextVer100(EUSAConvPNGFileType eFileType) {
			// Only a zTXt chunk is parsed; anything else gives null and takes the error path.
			PNGChunk hChunk = phChunks[phChunks.Length - 2 - 1];
			string [] ppszText = hChunk.CheckChunkHeader(PNGFile.PNGChunkHeader_ExtCompressedText) ? new PNGCompressedTextChunk(hChunk).GetText() : null;
			if (ppszText == null || ppszText[0] != "USAConvStudioXML") {
				ErrorMessage.ShowErrorMessage("変換可能なファイルではありません。");
				return string.Empty; //エラー終了
			}
			string pszText = ppszText[1];
			if (eFileType == EUSAConvPNGFileType.USAConv2Ver100noWatermark) {
				//タグを外した画像を作り、チャンクは元に戻す
				List<PNGChunk> hListSave = hListChunks;
				RemoveInsideFileSection(1);
				string PNGDBase64 = Convert.ToBase64String(GetPNGBuf());
				hListChunks = hListSave;
				int splitpos = pszText.IndexOf("</Thumbnail>");
				if (splitpos < 0) {
					ErrorMessage.ShowErrorMessage("変換可能なファイルではありません。");
					return string.Empty; //エラー終了
				}
				// The image is inserted just before the closing tag, the same result that
				// DeConvertVer100 writes.
				pszText = pszText.Insert(splitpos, PNGDBase64);
			}
			return pszText;
		}

		/// <summary>
		/// 拡張プリセットXMLのテキストを返却します。
		/// </summary>
		/// <returns></returns>
		public string GetStudioExXMLText() {

			EUSAConvPNGFileType eType = ParsePNGFileType();
			if (eType == EUSAConvPNGFileType.Unknown) {
				ErrorMessage.ShowErrorMessage("処理対象外のファイルです。");
				return string.Empty; //エラー終了
			}
			//Ver1.0 には拡張プリセット情報が無い
			if (eType != EUSAConvPNGFileType.USAConv2Ver200STD) {
				// This returns an empty string with no message shown, which is the same value a
				// failure returns.
				return string.Empty;
			}

			//---
			//一旦ヘッダーを取得
			//---

			//ヘッダー
			USAConvTableChunk usahead = new USAConvTableChunk(phChunks[phChunks.Length - 2]);
			string pszHeadLine = usahead.GetTableTextLine();
			if (pszHeadLine.Length == 0) {
				ErrorMessage.ShowErrorMessage("変換可能なファイルではありません。");
				return string.Empty; //エラー終了
			}
			int nFileNum = CheckInsidePNGFileTableVer200(pszHeadLine);
			if (nFileNum < 0) {
				ErrorMessage.ShowErrorMessage("変換可能なファイルではありません。");
				return string.Empty; //エラー終了
			}

			USAConvDataChunk[] hDataChunks = new USAConvDataChunk[nFileNum];
			
			for (int i = 0; i < hDataChunks.Length; i++) {
				int pos = phChunks.Length - 2 - 1 - i;
				bool flgMatch = phChunks[pos].CheckChunkHeader(PNGFile.PNGChunkHeader_PriUSAConvData);
				if (!flgMatch) {
					ErrorMessage.ShowErrorMessage("変換可能なファイルではありません。");
					return string.Empty; //エラー終了
				}
				hDataChunks[i] = new USAConvDataChunk(phChunks[pos]);
			}

			string[] ppMetaStrings = pszHeadLine.Split('/');
			for (int i = 0; i < hDataChunks.Length; i++) {
				bool bErr = hDataChunks[i].CheckMetaData(ppMetaStrings[i + 2]);
				if (bErr) {
					ErrorMessage.ShowErrorMessage("変換可能なファイルではありません。");
					return string.Empty; //エラー終了
				}
			}

			StringBuilder builder = new StringBuilder();
			for (int i = 0; i < hDataChunks.Length; i++) {
				// Only chunks of the extended-preset type contribute, joined in table order.
				bool flgCheck = hDataChunks[i].CheckUSAConvDataChunkTypeID((int)USAConvDataChunk.EUSAConvDataType.StudioXML_ExPresetData);
				if (flgCheck) {
					builder.Append( hDataChunks[i].GetStudioXMLText() );
				}
			}
			string outputText = builder.ToString();
			return outputText;
		}
	}
}
