/*
 * Entry point of a drag-and-drop converter. It sorts each existing argument path by extension into
 * lists of studio XML, studio extension, preset, preset extension and PNG files. It then converts
 * the studio saves, then the presets, and finally restores the PNGs, with a null output directory
 * so that each output goes beside its source. The watermark controllers are set up in GlobalDef
 * before any conversion reads them. Extension files are matched to their master by file name, and
 * any left unmatched are reported as errors. Studio and preset conversions skip a file whose
 * output already exists.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace usaconv2
{
	class Program
	{
		/// <summary>
		/// These static fields hold the current argument's details and are overwritten on each pass
		/// of the argument loop.
		/// </summary>
		static string pszProcessPath;

		static string pszFileName;

		static string pszDirectoryName;

		static string pszFileExtension;

		static void Main(string[] args)
		{
			Console.WriteLine("usaconv2 - Ver 2.10"
				+ "\n");

			// With no arguments, it waits for Enter so that the message stays visible before the
			// program exits.
			if (args.Length == 0) {
				Console.ForegroundColor = ConsoleColor.Yellow;
				Console.WriteLine("このウィンドウにファイルをドロップするのではなく" +
					"\n実行ファイルに直接ファイルをドロップしてください。");
				Console.ForegroundColor = ConsoleColor.Gray;
				Console.WriteLine("\n[Enter]キーを押して終了...");
				Console.ReadLine();
				return;
			}

			//ウォーターマークファイル
			string pszDirectory_Watermark = AppDomain.CurrentDomain.BaseDirectory;
			// The "#Data\Watermark" folder beside the executable is created if it is missing,
			// before both controllers are built from it.
			pszDirectory_Watermark = Path.Combine(pszDirectory_Watermark, "#Data", "Watermark");
			bool r = Directory.Exists(pszDirectory_Watermark);
			if (r == false) {
				Directory.CreateDirectory(pszDirectory_Watermark);
			}

			GlobalDef.hWatermarkStudioXML = new WatermarkControl(pszDirectory_Watermark);
			GlobalDef.hWatermarkPreset = new PresetWatermarkControl(pszDirectory_Watermark);

			//渡された引数の成分を見て種別を特定する
			List<string> pszStudioEx_File_List = new List<string>();
			List<string> pszStudioXML_File_List = new List<string>();
			List<string> pszPreset_File_List = new List<string>();
			List<string> pszExtPreset_File_List = new List<string>();
			List<string> pszPNG_File_List = new List<string>();

			// Paths that are not existing files are skipped silently.
			foreach (string path in args) {
				bool r2 = File.Exists(path);
				if (r2 == false) {
					continue;
				}

				//ファイル情報を取りあえず保存しておく
				pszProcessPath = Path.GetFullPath(path);
				pszFileName = Path.GetFileName(path);
				pszDirectoryName = Path.GetDirectoryName(path);
				// The extension is lowercased and loses its dot, so "A.PNG" and "a.png" both go to
				// the PNG list.
				pszFileExtension = Path.GetExtension(path).Replace(".", "").ToLower();

				//拡張子をみて分類
				//入力されたファイルはこいつらのいずれか
				if (pszFileExtension == "png") {
					pszPNG_File_List.Add(path);
				}
				if (pszFileExtension == "preset") {
					pszPreset_File_List.Add(path);
				}
				if (pszFileExtension == "xml") {
					//xmlでも細かい分類が必要
					//ファイル名をみて .preset が含まれていたらプリセットXMLと認識する
					int num = pszFileName.ToLower().IndexOf(".preset");
					// The order of the tests matters. A name containing ".preset" goes to the
					// preset extensions. Otherwise ".xml.extension.xml" marks a studio extension,
					// and every other .xml is taken as a studio save. Because the test is num > 0,
					// a name that starts with ".preset" does not match.
					if (num > 0) {
						pszExtPreset_File_List.Add(path);
					} else {
						//スタジオXMLの拡張ファイル可能性
						int num2 = pszFileName.ToLower().IndexOf(".xml.extension.xml");
						if (num2 > 0) {
							pszStudioEx_File_List.Add(path);
						} else {
							pszStudioXML_File_List.Add(path);
						}
					}
				}
			}

			//スタジオXMLは
			ConvertStudioXMLtoPNG(pszStudioXML_File_List, pszStudioEx_File_List, null);

			//プリセットファイルはもう色々がんばってファイル名比較して繋ぐ
			ConvertPresetToPNG(pszPreset_File_List, pszExtPreset_File_List, null);

			//PNG -> x 変換
			foreach (string path in pszPNG_File_List) {
				string target = path;
				Console.WriteLine("[PNG -> x]: {0}    {1}", Path.GetFileName(target), Path.GetDirectoryName(target));
				DeconvertFromPNG(path, null);
				Console.WriteLine("");
			}

			Console.WriteLine("[Enter]キーを押して終了...");
			Console.ReadLine();
		}

		/*---------------------------------------------------------------------------*
		 *  StudioXMLを変換する
		 *---------------------------------------------------------------------------*/
		public static void ConvertStudioXMLtoPNG(List<string> hListStudio, List<string> hListStudioEx, string pszOptionalOutputDirectory)
		{
			//拡張XML情報保存テーブルを作る
			Dictionary<string, string> hTableStudioEx = new Dictionary<string, string>();

			// The key is the name before ".xml.extension.xml", so "a.b.xml.extension.xml" gets key
			// "a.b". Two extension files with the same key make Dictionary.Add throw.
			foreach (string path in hListStudioEx) {
				string buf = Path.GetFileName(path);
				hTableStudioEx.Add(buf.Substring(0, buf.ToLower().IndexOf(".xml.extension.xml")), path);
			};

			//入力されたすべてのスタジオXMLを変換
			{
				// This hTarget only screens each save; the single-file overloads read the save
				// again into a new StudioXML.
				StudioXML hTarget = new StudioXML();

				foreach (string path in hListStudio) {
					Console.WriteLine("[StudioModeXML -> PNG]: {0}                  {1}"
						, Path.GetFileName(path), Path.GetDirectoryName(path));

					bool r = hTarget.ReadFromFile(path);
					if (r == true) {
						ErrorMessage.ShowErrorMessage("処理対象外のファイルです。");
						Console.WriteLine();
						continue;
					}

					// The lookup uses the name without its last extension, so "a.b.xml" looks for
					// key "a.b".
					string titlename = Path.GetFileNameWithoutExtension(path);

					//拡張セーブファイルがあったらつける
					bool r2 = hTableStudioEx.ContainsKey(titlename);

					if (r2) {
						string StudioEx = hTableStudioEx[titlename];
						Console.WriteLine("                        {0}    {1}"
							, Path.GetFileName(StudioEx), Path.GetDirectoryName(StudioEx));

						ConvertStudioXMLtoPNG(path, hTableStudioEx[titlename], pszOptionalOutputDirectory);
						// Removing the matched entry leaves only unmatched extension files for the
						// error loop below.
						hTableStudioEx.Remove(titlename);

					} else {
						ConvertStudioXMLtoPNG(path, pszOptionalOutputDirectory);
					}


					Console.WriteLine();
				}

				//残りはエラー報告
				foreach (KeyValuePair<string, string> pair in hTableStudioEx) {
					Console.WriteLine("[StudioModeXML -> PNG]: {0}    {1}"
						, Path.GetFileName(pair.Value), Path.GetDirectoryName(pair.Value));
					ErrorMessage.ShowErrorMessage("拡張セーブファイルを変換するには対応するスタジオモードセーブファイルを同時に入力する必要があります。");
					Console.WriteLine();
				}

			};
		}

		/*---------------------------------------------------------------------------*
		 *  StudioXMLを変換する（単一ファイル)
		 *---------------------------------------------------------------------------*/
		public static void ConvertStudioXMLtoPNG(string target, string pszOptionalOutputDirectory)
		{
			//スタジオXMLが単体だけ入力された場合

			bool r;
			StudioXML hTarget = new StudioXML();

			//変換対象読んで確認
			r = hTarget.ReadFromFile(target);
			if (r == true) {
				ErrorMessage.ShowErrorMessage("処理対象外のファイルです。");
				return;
			}

			//変換後ファイルパス決定
			//<Title>string</Title> （スタジオXML独自）があったら付け加える
			string destPath;

			destPath = hTarget.GetOutputPNGFileName(pszOptionalOutputDirectory);

			//変換後ファイルが既にあったら処理しない
			r = File.Exists(destPath);
			// Every conversion path makes this check, so running again on the same files reports a
			// clash instead of replacing the earlier PNG.
			if (r == true) {
				ErrorMessage.ShowErrorMessage("出力ファイルと同一名称のファイルがあるため処理を中止。");
				return;
			}

			hTarget.WritePNGFile(destPath);
			ErrorMessage.ShowCMPL();
		}

		/*---------------------------------------------------------------------------*
		 *  StudioXMLを拡張セーブファイル付きで変換する
		 *---------------------------------------------------------------------------*/
		public static void ConvertStudioXMLtoPNG(string studio, string studioEx, string pszOptionalOutputDirectory)
		{
			bool r;
			StudioXML hTarget = new StudioXML();

			//マスターファイル読んで確認
			r = hTarget.ReadFromFile(studio);
			if (r == true) {
				ErrorMessage.ShowErrorMessage("処理対象外のファイルです。");
				return;
			}

			hTarget.AddExtensionFile(studioEx);

			//変換後ファイルパス決定
			//<Title>string</Title> （スタジオXML独自）があったら付け加える
			string destPath;

			// The extension file is read before the output name is chosen, but the name depends
			// only on the master save's path and title.
			destPath = hTarget.GetOutputPNGFileName(pszOptionalOutputDirectory);

			//変換後ファイルが既にあったら処理しない
			r = File.Exists(destPath);
			if (r == true) {
				ErrorMessage.ShowErrorMessage("出力ファイルと同一名称のファイルがあるため処理を中止。");
				return;
			}

			hTarget.WritePNGFile(destPath);
			ErrorMessage.ShowCMPL();
		}

		/*---------------------------------------------------------------------------*
		 *  プリセットファイルを変換する
		 *---------------------------------------------------------------------------*/
		public static void ConvertPresetToPNG(
			List<string> hListPreset,
			List<string> hListExtPreset,
			string pszOptionalOutputDirectory)
		{
			//プリセットファイルパースして保存
			List<PresetFile> hPresetFile_List = new List<PresetFile>();

			foreach (string path in hListPreset) {
				PresetFile hPresetFile = new PresetFile();

				// Presets that fail to read are reported and dropped here, so their extension
				// files later count as unmatched.
				bool r = hPresetFile.ReadFromFile(path);
				if (r == false) {
					hPresetFile_List.Add(hPresetFile);
				} else {
					Console.WriteLine("[Preset -> PNG]: {0}                 {1}"
						, Path.GetFileName(path), Path.GetDirectoryName(path));
					ErrorMessage.ShowErrorMessage("処理対象外のファイルです。");
					Console.WriteLine("");
				}
			};

			//拡張スライダー情報保存
			//それぞれスライダーファイルが存在するか確認しながら保存
			{
				PresetFile[] hPresetFiles = hPresetFile_List.ToArray();

				//拡張スライダーファイルを全て検索
				foreach (string path in hListExtPreset) {
					int i;

					// Each extension file attaches to the first preset that accepts it. If a
					// second file matches the same preset, it replaces the earlier path and text.
					for (i = 0; i < hPresetFiles.Length; i++) {
						bool r = hPresetFiles[i].AttachExtraPresetFile(path);
						if (r == true) {
							//添付に成功したら次のスライダーPresetファイルへ
							break;
						}
					}

					//どのプリセットファイルにも関わらなかったらエラー
					if (i == hPresetFiles.Length) {
						// i equals the array length only when no preset accepted the file, which
						// includes the case where there are no presets at all.
						Console.WriteLine("[Preset -> PNG]: {0}                 {1}"
							, Path.GetFileName(path), Path.GetDirectoryName(path));
						ErrorMessage.ShowErrorMessage("拡張スライダー情報を変換するには対応するpreseファイルを同時に入力する必要があります。");
						Console.WriteLine("");
					}
				}

				//PNGに書いていく
				foreach (PresetFile hPresetFile in hPresetFiles) {

					//入力されたファイルドロップ情報を
					string path = hPresetFile.MasterFilePath;

					Console.WriteLine("[Preset -> PNG]: {0}                 {1}"
						, Path.GetFileName(path), Path.GetDirectoryName(path));

					if (hPresetFile.EnableExtPreset) {
						string expath = hPresetFile.ExtFilePath;
						Console.WriteLine("                 {0}    {1}"
							, Path.GetFileName(expath), Path.GetDirectoryName(expath));
					}

					//変換後ファイルパス決定
					string destPath = hPresetFile.GetOutputPNGFileName(pszOptionalOutputDirectory);

					//変換後ファイルが既にあったら処理しない
					bool r = File.Exists(destPath);
					if (r == true) {
						ErrorMessage.ShowErrorMessage("出力ファイルと同一名称のファイルがあるため処理を中止。");
						Console.WriteLine("");
						continue;
					};

					hPresetFile.WritePNGFile(destPath);
					ErrorMessage.ShowCMPL();
					Console.WriteLine("");
				}
			}
		}

		/*---------------------------------------------------------------------------*
		 *  PNGファイルからもろもろ復帰させる
		 *---------------------------------------------------------------------------*/
		public static void DeconvertFromPNG(string target, string pszOptionalOutputDirectory)
		{
			//入力されたPNG専用テーブルをまず解析する

			bool r = File.Exists(target);
			if (r == false) {
				ErrorMessage.ShowErrorMessage("存在しないファイル情報が入力されました。");
				return;
			}

			USAConvPNGFile hUSAConvPNG = new USAConvPNGFile();

			r = hUSAConvPNG.ReadFromFile(target);
			if (r == true) {
				ErrorMessage.ShowErrorMessage("対象PNGファイルの読み込みに失敗しました。");
				return;
			}

			r = hUSAConvPNG.Deconvert(pszOptionalOutputDirectory);
		}
	}

}
