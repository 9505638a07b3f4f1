/*
 * Reads a binary preset file, checks its header and takes out the embedded thumbnail PNG. It can
 * pair the preset with a matching ".expreset.xml" text file, and it writes both into a PNG as data
 * chunks. ReadFromFile must succeed before WritePNGFile, which uses the thumbnail and the preset
 * type that CheckPresetFile fills in. The whole preset file is stored in the PNG, not only the
 * parts after the thumbnail. ReadFromFile and CheckPresetFile return true on failure;
 * AttachExtraPresetFile returns true on success.
 */
using System;
using System.Text;
using System.IO;

namespace usaconv2
{
	public class PresetFile
	{
		protected Encoding hEnc;						// 文字列のエンコーディング

		protected string pszMasterPresetFilePath;		// プリセットファイルパス
		protected string pszExtraPresetFilePath;		// 拡張スライダーファイルパス

		protected byte[] pnMasterPresetBuf;				// プリセットファイルの中身
		protected string pszExtraPresetText;			// 拡張スライダーファイルの中身

		protected int nPresetType;						// プリセット種別
		protected byte[] pnPNGBuf;						// サムネイルPNG

		public static readonly string pszInsidePNGSectionName_Preset = "Preset";
		public static readonly string pszInsidePNGSectionName_ExtPreset = "ExtPreset";

		public string MasterFilePath {
			get { return pszMasterPresetFilePath; }
			private set { ; }
		}

		public string ExtFilePath {
			get { return pszExtraPresetFilePath; }
			private set { ; }
		}

		public bool EnableExtPreset {
			// An extension file that is attached but empty still leaves this false, and
			// WritePNGFile then skips it.
			get { return pszExtraPresetText != string.Empty; }
			private set { ; }
		}

		public PresetFile()
		{
			hEnc = Encoding.GetEncoding("UTF-8");
			pszMasterPresetFilePath = string.Empty;
			pszExtraPresetFilePath = string.Empty;
			pnMasterPresetBuf = null;
			pszExtraPresetText = string.Empty;
		}

		/// <summary>
		/// プリセットファイルを読み込む。失敗したら true
		/// </summary>
		public bool ReadFromFile(string path)
		{
			pszMasterPresetFilePath = path;

			bool r = File.Exists(pszMasterPresetFilePath);
			if (r == false) {
				return true;
			}

			pnMasterPresetBuf = File.ReadAllBytes(pszMasterPresetFilePath);

			r = CheckPresetFile();
			if (r == true) {
				return true;
			}

			return false;
		}

		/// <summary>
		/// プリセットファイルのヘッダを確認してサムネイルPNGを取り出す。不正なら true
		/// </summary>
		protected bool CheckPresetFile()
		{
			int readOffset = 0;

			//識別文字列の長さ
			if (pnMasterPresetBuf.Length == 0) {
				return true;
			}
			// The first byte gives the identifier length, which must be 12, the length of
			// "CM3D2_PRESET".
			int nameLength = pnMasterPresetBuf[readOffset++];
			if (nameLength != 12) {
				return true;
			}

			//識別文字列
			byte[] name = new Byte[nameLength];
			int readRemain = readOffset + name.Length;
			if (readRemain > pnMasterPresetBuf.Length) {
				return true;
			}

			Buffer.BlockCopy(pnMasterPresetBuf, readOffset, name, 0, name.Length);
			readOffset += name.Length;

			string nameText = hEnc.GetString(name);
			if (nameText != "CM3D2_PRESET") {
				return true;
			}

			//4byte 読み飛ばし
			readOffset += 4;

			//プリセット種別
			readRemain = readOffset + 4;
			if (readRemain > pnMasterPresetBuf.Length) {
				return true;
			}

			nPresetType = BitConverter.ToInt32(pnMasterPresetBuf, readOffset);
			readOffset += 4;

			//サムネイルサイズ
			readRemain = readOffset + 4;
			if (readRemain > pnMasterPresetBuf.Length) {
				return true;
			}

			// The thumbnail size sits at offset 21 and the image starts at 25. Before them come
			// one length byte, 12 identifier bytes, 4 skipped bytes and 4 type bytes.
			int pngLength = BitConverter.ToInt32(pnMasterPresetBuf, readOffset);
			readOffset += 4;

			readRemain = readOffset + pngLength;
			// The negative test rejects a length such as 0xFFFFFFFF, which reads as -1, before it
			// is used as an array size.
			if (pngLength < 0 || readRemain > pnMasterPresetBuf.Length) {
				return true;
			}

			//サムネイル本体
			pnPNGBuf = new Byte[pngLength];
			Buffer.BlockCopy(pnMasterPresetBuf, readOffset, pnPNGBuf, 0, pnPNGBuf.Length);
			readOffset += pnPNGBuf.Length;

			//PNGシグネチャ確認
			byte[] pnSignature = new Byte[] { 0x89, 0x50, 0x4E, 0x47 };
			// Only the first four bytes of the PNG signature are compared.
			if (pnPNGBuf.Length < pnSignature.Length) {
				return true;
			}
			for (int i = 0; i < pnSignature.Length; i++) {
				if (pnPNGBuf[i] != pnSignature[i]) {
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// 対応する拡張スライダーファイルなら読み込んで true を返す
		/// </summary>
		public bool AttachExtraPresetFile(string path)
		{
			string masterName = Path.GetFileName(pszMasterPresetFilePath);
			string extName = Path.GetFileName(path);

			//ファイル名の先頭がプリセットファイル名と一致すること
			int index = extName.IndexOf(masterName);
			// With master "a.preset", the file "a.preset.expreset.xml" leaves the suffix
			// ".expreset.xml" and matches. The file "b.preset.expreset.xml" fails here because its
			// name does not start with "a.preset".
			if (index != 0) {
				return false;
			}

			string suffix = extName.Replace(masterName, "");
			string expectedSuffix = ".expreset.xml";
			if (suffix != expectedSuffix) {
				return false;
			}

			pszExtraPresetFilePath = path;
			pszExtraPresetText = File.ReadAllText(pszExtraPresetFilePath, hEnc);

			return true;
		}

		public string GetOutputPNGFileName(string pszOptionalOutputDirectory)
		{
			string pszOutputPath = Path.GetDirectoryName(pszMasterPresetFilePath) + "\\" + Path.GetFileNameWithoutExtension(pszMasterPresetFilePath) + ".preset.png";

			//出力先の指定があればそちらへ
			if (pszOptionalOutputDirectory != null) {
				// An output directory replaces only the folder; the file name stays
				// "<name>.preset.png".
				pszOutputPath = pszOptionalOutputDirectory + "\\" + Path.GetFileName(pszOutputPath);
			}

			return pszOutputPath;
		}

		public void WritePNGFile(string path)
		{
			byte[] pnBuf = pnPNGBuf;

			//プリセット種別に合わせたウォーターマーク入りPNGにする
			if (GlobalDef.hWatermarkPreset.EnableWatermark) {
				PresetWatermarkControl.EPresetType eType = PresetWatermarkControl.EPresetType.Double;

				// Types 0 and 1 map to Cloth and Body, and 2 or any other value falls back to
				// Double.
				switch (nPresetType) {
				case 0:
					eType = PresetWatermarkControl.EPresetType.Cloth;
					break;
				case 1:
					eType = PresetWatermarkControl.EPresetType.Body;
					break;
				case 2:
				default:
					eType = PresetWatermarkControl.EPresetType.Double;
					break;
				}

				pnBuf = GlobalDef.hWatermarkPreset.WriteWatermark(eType, pnPNGBuf);
			}

			PNGFile hPNGFile = new PNGFile();
			hPNGFile.ReadFromBuf(pnBuf);
			hPNGFile.ReUnion();

			//プリセット本体
			USAConvTableChunk hTable = new USAConvTableChunk();
			USAConvDataChunk hPresetData = new USAConvDataChunk();
			// The preset goes in as raw bytes flagged only for compression, while the extension
			// text also carries the text flag. The numbers 1 and 2 number the two entries.
			hPresetData.CreateUSAConvDataChunk(pszInsidePNGSectionName_Preset, 1, USAConvDataChunk.TYPE_Preset, USAConvDataChunk.FLG_Compress, pnMasterPresetBuf);
			hTable.AppendDataChunk(hPresetData);

			//拡張スライダー情報があればつける
			USAConvDataChunk hExtPresetData = null;
			if (pszExtraPresetText != string.Empty) {
				hExtPresetData = new USAConvDataChunk();
				hExtPresetData.CreateUSAConvDataChunk(pszInsidePNGSectionName_ExtPreset, 2, USAConvDataChunk.TYPE_ExtPreset, USAConvDataChunk.FLG_TextData | USAConvDataChunk.FLG_Compress, pszExtraPresetText);
				hTable.AppendDataChunk(hExtPresetData);
			}

			// The table records whether a watermark was applied, using the same setting that chose
			// the image above.
			hTable.CreateUSAConvTable("usaconv2", GlobalDef.hWatermarkPreset.EnableWatermark);
			hPNGFile.AppendChunks(hTable.GetChunks());
			hPNGFile.WritePNGFile(path);
		}
	}
}
