/*
 * Wraps a studio-mode XML save for conversion to PNG. ReadFromFile loads the text and takes its
 * title and Base64 thumbnail, and AddExtensionFile can load a companion text file. WritePNGFile
 * loads the thumbnail, watermarked if that is enabled, into a PNGFile and appends the save texts
 * as compressed data chunks. The title also shapes the output file name. ReadFromFile must succeed
 * before the other calls, and like CheckSourceText it returns true on failure.
 */
using System;
using System.Text;
using System.IO;

namespace usaconv2
{
	public class StudioXML
	{
		protected Encoding hEnc;						// 文字列のエンコーディング

		protected string pszMasterFilePath;				// スタジオXMLファイルパス
		protected string pszMasterSourceText;			// スタジオXMLソース

		protected string pszExtensionFilePath;			// 拡張セーブファイルパス
		protected string pszExtensionSourceText;		// 拡張セーブファイルソース

		protected string pszFileName;					// 拡張子抜きファイル名
		protected string pszTitle;						// タイトル

		protected byte[] pnPNGBuf;						// サムネイルPNG

		public static readonly string pszInsidePNGSectionName_StudioXML = "StudioXML";
		public static readonly string pszInsidePNGSectionName_StudioExXML = "StudioExXML";

		public StudioXML()
		{
			hEnc = Encoding.GetEncoding("UTF-8");
			pszMasterSourceText = string.Empty;
			pszExtensionSourceText = string.Empty;
		}

		/// <summary>
		/// スタジオXMLを読み込む。失敗したら true
		/// </summary>
		public bool ReadFromFile(string path)
		{
			pszMasterFilePath = path;

			bool r = File.Exists(pszMasterFilePath);
			if (r == false) {
				return true;
			}

			// This read does not use hEnc, so File.ReadAllText detects the encoding from a byte
			// order mark and otherwise uses UTF-8.
			pszMasterSourceText = File.ReadAllText(pszMasterFilePath);

			r = CheckSourceText();
			return r;
		}

		/// <summary>
		/// 拡張セーブファイルを読み込む
		/// </summary>
		public bool AddExtensionFile(string path)
		{
			pszExtensionFilePath = path;
			pszExtensionSourceText = File.ReadAllText(pszExtensionFilePath);
			// This always returns false; a missing file makes ReadAllText throw instead.
			return false;
		}

		/// <summary>
		/// タイトルとサムネイルを取り出す。サムネイルが無ければ true
		/// </summary>
		public bool CheckSourceText()
		{
			// <Title>パース
			pszTitle = GetSingleTagElementSubset("Title").Replace("\r", "").Replace("\n", "").Trim();

			//サムネイル部分
			pnPNGBuf = GetPNGImageBuf();
			// Only a missing thumbnail fails. A missing Title tag just leaves the title empty, and
			// line breaks in a title are removed before it reaches the file name.
			if (pnPNGBuf == null) {
				return true;
			}

			return false;
		}

		public string GetOutputPNGFileName(string pszOptionalOutputDirectory)
		{
			// For example "save1.xml" with title "Room" becomes "save1_Room.xml.png". Characters of
			// the title that a file name can't hold, path separators among them, become '_'.
			string pszFileTitle = USAConvPNGFile.GetFileNameTitle(pszTitle);
			string pszOutputFileName = Path.GetFileNameWithoutExtension(pszMasterFilePath) + (pszFileTitle.Length > 0 ? "_" + pszFileTitle : string.Empty) + ".xml.png";
			string pszOutputPath = Path.GetDirectoryName(pszMasterFilePath) + "\\" + pszOutputFileName;

			//出力先の指定があればそちらへ
			if (pszOptionalOutputDirectory != null) {
				// An output folder changes only the directory; the file name keeps the save name
				// and the title.
				pszOutputPath = pszOptionalOutputDirectory + "\\" + pszOutputFileName;
			}

			return pszOutputPath;
		}

		public void WritePNGFile(string path)
		{
			byte[] pnBuf = pnPNGBuf;

			//ウォーターマーク入りPNGにする
			if (GlobalDef.hWatermarkStudioXML.EnableWatermark) {
				pnBuf = GlobalDef.hWatermarkStudioXML.WriteWatermark(pnPNGBuf);
			}

			PNGFile hPNGFile = new PNGFile();
			// The thumbnail is loaded and ReUnion is called before the data chunks are appended,
			// in the same order PresetFile uses.
			hPNGFile.ReadFromBuf(pnBuf);
			hPNGFile.ReUnion();

			//スタジオXML本体
			USAConvTableChunk hTable = new USAConvTableChunk();
			USAConvDataChunk hMasterData = new USAConvDataChunk();
			// The main save is entry 1 and the extension is entry 2, and both are flagged as
			// compressed text.
			hMasterData.CreateUSAConvDataChunk(pszInsidePNGSectionName_StudioXML, 1, USAConvDataChunk.TYPE_StudioXML, USAConvDataChunk.FLG_TextData | USAConvDataChunk.FLG_Compress, pszMasterSourceText);
			hTable.AppendDataChunk(hMasterData);

			//拡張セーブファイルがあればつける
			if (pszExtensionSourceText != string.Empty) {
				// An extension file that was read but is empty is not stored.
				USAConvDataChunk hExtensionData = new USAConvDataChunk();
				hExtensionData.CreateUSAConvDataChunk(pszInsidePNGSectionName_StudioExXML, 2, USAConvDataChunk.TYPE_StudioExXML, USAConvDataChunk.FLG_TextData | USAConvDataChunk.FLG_Compress, pszExtensionSourceText);
				hTable.AppendDataChunk(hExtensionData);
			}

			hTable.CreateUSAConvTable("usaconv2", GlobalDef.hWatermarkStudioXML.EnableWatermark);
			hPNGFile.AppendChunks(hTable.GetChunks());
			hPNGFile.WritePNGFile(path);
		}

		/// <summary>
		/// "&lt;tag&gt;content&lt;/tag&gt;" の content を取り出す
		/// </summary>
		protected string GetSingleTagElementSubset(string tagname)
		{
			string s_tag = "<" + tagname + ">";
			string e_tag = "</" + tagname + ">";

			int s_index = pszMasterSourceText.IndexOf(s_tag);
			int e_index = pszMasterSourceText.IndexOf(e_tag);

			// Only the first occurrence of each tag is used, so "<Title>A</Title>" yields "A".
			if (s_index < 0 || e_index < 0) {
				return string.Empty;
			}

			s_index += s_tag.Length;
			string content = pszMasterSourceText.Substring(s_index, e_index - s_index);

			return content;
		}

		/// <summary>
		/// Thumbnail タグ内をBase64デコードしたバイナリを返す
		/// </summary>
		protected byte[] GetPNGImageBuf()
		{
			string s_tag = "<Thumbnail>";
			string e_tag = "</Thumbnail>";

			int s_index = pszMasterSourceText.IndexOf(s_tag);
			int e_index = pszMasterSourceText.IndexOf(e_tag);

			if (s_index < 0 || e_index < 0) {
				return null;
			}

			s_index += s_tag.Length;
			string content = pszMasterSourceText.Substring(s_index, e_index - s_index);
			// FromBase64String throws a FormatException on invalid text, so a bad thumbnail shows
			// up as an exception rather than a true return.
			byte[] pnBuf = Convert.FromBase64String(content);

			return pnBuf;
		}
	}
}
