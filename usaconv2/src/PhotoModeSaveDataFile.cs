/*
 * Turns a photo-mode XML save into a PNG. Parse reads the file and takes the title and the Base64
 * thumbnail from their tags. Then, depending on the watermark setting, it loads either a
 * watermarked copy or the thumbnail itself into a PNGFile. GetOutputFilePath names the result
 * after the save and its title, and ConvertToPNG writes the loaded PNGFile, so Parse must succeed
 * first. Each method that returns bool returns true on failure.
 */
using System;
using System.Text;
using System.IO;

namespace usaconv2
{
	public class PhotoModeSaveDataFile
	{
		protected string pszTargetFilePath;				// XMLファイルパス
		protected string pszMasterSourceText;			// XMLファイルソース

		protected WatermarkControl hWatermark;			// ウォーターマーク情報

		//----------------------------------------------------------------------------------------
		// パースしたパラメータ
		protected string pszFileName;					// 拡張子抜きファイル名
		protected string pszTitle;						// タイトル

		protected PNGFile hPNGFile;						// PNGファイル情報

		protected string pszXMLDataWithoutPNGBuf;		// サムネイルを除いたXML

		//----------------------------------------------------------------------------------------
		// パーサー
		protected PhotoModeSaveDataFile()
		{
		}

		public PhotoModeSaveDataFile(string path, WatermarkControl watermark)
		{
			pszTargetFilePath = path;
			hWatermark = watermark;
		}

		public bool Parse()
		{
			bool r;

			// XMLファイルソース読み込み
			Encoding hEnc = Encoding.GetEncoding("UTF-8");
			pszMasterSourceText = File.ReadAllText(pszTargetFilePath, hEnc);
			// An empty file counts as failure before any tag is searched.
			if (pszMasterSourceText.Length == 0) {
				return true;
			}

			// ファイル名
			pszFileName = Path.GetFileNameWithoutExtension(pszTargetFilePath);

			// <Title>パース
			pszTitle = GetSingleTagElementSubset("Title").Replace("\r", "").Replace("\n", "").Trim();

			//サムネイル部分
			byte[] pnPNGBuf = GetPNGImageBuf();
			if (pnPNGBuf == null) {
				return true;
			}

			// Only the no-watermark path fills pszXMLDataWithoutPNGBuf; the watermark path leaves
			// it unset.
			if (hWatermark.EnableWatermark) {
				r = ParseProcessWithWatermark(pnPNGBuf);
			} else {
				r = ParseProcessWithNoWatermark(pnPNGBuf);
			}

			return r;
		}

		public bool ParseProcessWithWatermark(byte[] pnPNGBuf)
		{
			//私的領域ウォーターマーク入りPNGにする
			byte[] pnBuf = hWatermark.WriteWatermark(pnPNGBuf);
			// A null result from WriteWatermark counts as failure.
			if (pnBuf == null) {
				return true;
			}

			hPNGFile = new PNGFile();
			bool r = hPNGFile.ReadFromBuf(pnBuf);
			if (r == true) {
				return true;
			}

			return false;
		}

		public bool ParseProcessWithNoWatermark(byte[] pnPNGBuf)
		{
			hPNGFile = new PNGFile();
			bool r = hPNGFile.ReadFromBuf(pnPNGBuf);
			if (r == true) {
				return true;
			}

			// This also fails when the XML has no Thumbnail start tag, because the stripped text
			// is then empty.
			pszXMLDataWithoutPNGBuf = GetWithoutPNGImageBuf();
			if (pszXMLDataWithoutPNGBuf.Length == 0) {
				return true;
			}

			return false;
		}

		public string GetOutputFilePath()
		{
			string pszOutputPath;

			// This uses the same name scheme as StudioXML: "<name>_<title>.xml.png", or
			// "<name>.xml.png" when there is no title. Characters that a file name can't hold, path
			// separators among them, become '_', so the file stays beside the save.
			string pszFileTitle = USAConvPNGFile.GetFileNameTitle(pszTitle);
			pszOutputPath = pszFileName + ( pszFileTitle.Length > 0 ? "_" + pszFileTitle : string.Empty ) + ".xml.png";
			// The output goes into the save's own directory, joined with a backslash.
			pszOutputPath = Path.GetDirectoryName(pszTargetFilePath) + "\\" + pszOutputPath;
			return pszOutputPath;
		}

		public void ConvertToPNG(string output)
		{
			// Requires a successful Parse first; otherwise hPNGFile is null.
			hPNGFile.WritePNGFile(output);
		}


		/// <summary>
		/// シングルタグのかけらを取り出す。シングルタグだけに非対応
		/// "&lt;tag&gt;content&lt;/tag&gt;"
		/// </summary>
		protected string GetSingleTagElementSubset(string tagname)
		{
			string s_tag = "<" + tagname + ">";
			string e_tag = "</" + tagname + ">";

			int s_index = pszMasterSourceText.IndexOf(s_tag);
			int e_index = pszMasterSourceText.IndexOf(e_tag);

			// Only the first start tag and the first end tag are used. If either is missing, the
			// result is an empty string rather than null, so the Replace and Trim calls in Parse
			// still work.
			if (s_index < 0 || e_index < 0) {
				return string.Empty;
			}

			s_index += s_tag.Length;
			string content = pszMasterSourceText.Substring(s_index, e_index - s_index);

			return content;
		}

		/// <summary>
		/// PNGイメージ部分だけを取り出し、バイナリに格納した結果を返す。
		/// Base64デコードされたバイナリを取得する仕組み。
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
			// Convert.FromBase64String throws a FormatException on invalid Base64, and Parse does
			// not catch it.
			byte[] pnPNGBuf = Convert.FromBase64String(content);

			return pnPNGBuf;
		}

		/// <summary>
		/// 元XMLに対して<Thumbnail></Thumbnail> タグ内だけを削除したものを返す
		/// </summary>
		protected string GetWithoutPNGImageBuf()
		{
			string s_tag = "<Thumbnail>";
			string e_tag = "</Thumbnail>";

			int s_index = pszMasterSourceText.IndexOf(s_tag);
			if (s_index < 0) {
				return string.Empty;
			}

			//Thumb のタグをまたいだ領域だけ削除してしまう

			s_index += s_tag.Length;
			int e_index = pszMasterSourceText.IndexOf(e_tag);
			// The start tag is kept and the cut resumes at the end tag, so
			// "<Thumbnail>abc</Thumbnail>" becomes "<Thumbnail></Thumbnail>".
			int remain = pszMasterSourceText.Length - e_index;

			string buf1 = pszMasterSourceText.Substring(0, s_index);
			string buf2 = pszMasterSourceText.Substring(e_index, remain);

			StringBuilder sb = new StringBuilder();
			sb.Append(buf1);
			sb.Append(buf2);

			string buf = sb.ToString();
			return buf;
		}
	}
}
