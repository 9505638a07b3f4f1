using System;
using System.Drawing;
using System.IO;
using System.Linq;
using briteza;
using Xunit;

public class JobTests
{
	/// <summary>
	/// Tool.Run runs this executable with the given arguments and returns what it printed.
	/// </summary>
	const string Exe = "zd.exe";
	/// <summary>
	/// The non-ASCII text makes the equality checks catch any change of encoding on the way into
	/// and out of the PNG.
	/// </summary>
	const string Ext = "<Ext>プリセット</Ext>";

	// A save and its extension file in a new folder; returns the save's path
	static string MakeSave(string dir, string name, string title)
	{
		string path = Path.Combine(dir, name);
		// A 16-pixel blue thumbnail; the watermark test reads pixels that rely on this size and
		// colour.
		File.WriteAllText(path, Tool.SaveXml(title, Tool.Png(16, Color.Blue)));
		// Named as the save's extension file, so it can be passed next to the save.
		File.WriteAllText(path + ".extension.xml", Ext);
		return path;
	}

	static USAConvPNGFile ReadPng(string path)
	{
		USAConvPNGFile hPNG = new USAConvPNGFile();
		// ReadFromFile returns false on success, so this asserts that the read worked.
		Assert.False(hPNG.ReadFromFile(path));
		return hPNG;
	}

	[Fact]
	public void SaveBecomesPngWithoutPresetsUnlessP()
	{
		string dir = Tool.NewDir();
		// The title holds a path separator and a '?', and both must become '_' in the output name.
		string save = MakeSave(dir, "s_01_02.xml", "Ro/om?");
		// Without /p the extension file is accepted but not embedded, so the ExXML text below is
		// empty.
		string output = Tool.Run(Exe, null, save, save + ".extension.xml");
		Assert.Contains("完了", output);
		USAConvPNGFile hPNG = ReadPng(Path.Combine(dir, "s_01_02_Ro_om_.xml.png"));
		Assert.Equal(File.ReadAllText(save), hPNG.GetStudioXMLText());
		Assert.Equal("", hPNG.GetStudioExXMLText());

		string dirP = Tool.NewDir();
		save = MakeSave(dirP, "s_01_02.xml", "Ro/om?");
		Tool.Run(Exe, null, "/p", save, save + ".extension.xml");
		hPNG = ReadPng(Path.Combine(dirP, "s_01_02_Ro_om_.xml.png"));
		Assert.Equal(File.ReadAllText(save), hPNG.GetStudioXMLText());
		Assert.Equal(Ext, hPNG.GetStudioExXMLText());
	}

	[Fact]
	public void PngGoesBackToSaveWithExtensionOnlyWithP()
	{
		string dir = Tool.NewDir();
		string save = MakeSave(dir, "s.xml", "");
		Tool.Run(Exe, null, "/p", save, save + ".extension.xml");
		string dirP = Tool.NewDir();
		// The same PNG is copied into both folders under a "_03_04" name, once to run with /p and
		// once without; the output name keeps that suffix.
		File.Copy(Path.Combine(dir, "s.xml.png"), Path.Combine(dirP, "x_03_04.xml.png"));
		File.Copy(Path.Combine(dir, "s.xml.png"), Path.Combine(dir, "x_03_04.xml.png"));

		Tool.Run(Exe, null, "/p", Path.Combine(dirP, "x_03_04.xml.png"));
		Assert.Equal(File.ReadAllText(save), File.ReadAllText(Path.Combine(dirP, "SaveData_03_04.xml")));
		Assert.Equal(Ext, File.ReadAllText(Path.Combine(dirP, "SaveData_03_04.xml.extension.xml")));

		// This run has no /p, so the embedded extension must not be written out.
		string output = Tool.Run(Exe, null, Path.Combine(dir, "x_03_04.xml.png"));
		Assert.Contains("完了", output);
		Assert.Equal(File.ReadAllText(save), File.ReadAllText(Path.Combine(dir, "SaveData_03_04.xml")));
		Assert.False(File.Exists(Path.Combine(dir, "SaveData_03_04.xml.extension.xml")));

		// Ver1.0: the save comes back with the PNG as its thumbnail, as usaconv2 gives it
		byte[] thumb = Tool.Png(8, Color.Green);
		string xml = "<SaveData><Title>T</Title><Thumbnail></Thumbnail></SaveData>";
		// Builds a file in the old layout; the callback supplies the bytes of each zTXt chunk.
		File.WriteAllBytes(Path.Combine(dirP, "old_05_06.xml.png"), Tool.Ver100Png(thumb, xml, (k, t) => {
			PNGCompressedTextChunk hChunk = new PNGCompressedTextChunk();
			hChunk.CreateCompressedTextChunk(k, t);
			return hChunk.GetBinary();
		}));
		output = Tool.Run(Exe, null, "/p", Path.Combine(dirP, "old_05_06.xml.png"));
		Assert.DoesNotContain("エラー", output);
		// The expected save is the XML with the thumbnail's Base64 put between the empty Thumbnail
		// tags.
		Assert.Equal(xml.Replace("</Thumbnail>", Convert.ToBase64String(thumb) + "</Thumbnail>"), File.ReadAllText(Path.Combine(dirP, "SaveData_05_06.xml")));
	}

	[Fact]
	public void FoldersAreSearchedAndEachSaveDoneOnce()
	{
		string dir = Tool.NewDir();
		// The save sits in a subfolder, so passing both the folder and the save reaches the same
		// file twice.
		string save = MakeSave(Directory.CreateDirectory(Path.Combine(dir, "sub")).FullName, "a.xml", "");
		// An extension file with no save beside it must be skipped without being reported.
		File.WriteAllText(Path.Combine(dir, "lone.xml.extension.xml"), Ext);

		string output = Tool.Run(Exe, null, dir, save);

		// The second sighting is reported as a duplicate, and the save is converted only once.
		Assert.Equal(1, Tool.Count(output, "重複エラー"));
		Assert.Equal(1, Tool.Count(output, "完了"));
		Assert.DoesNotContain("lone", output);
		Assert.Equal("", ReadPng(save + ".png").GetStudioExXMLText());
	}

	[Fact]
	public void WatermarkIsStampedOnTheThumbnail()
	{
		string dir = Tool.NewDir();
		string save = MakeSave(dir, "w.xml", "");
		// The "C" in the mark's name is expected to centre it at the top: column 7 lies inside the
		// 4-pixel mark on row 0, and row 15 keeps the thumbnail's blue.
		Tool.Run(Exe, new object[] { "zd_wms_C.png", Tool.Png(4, Color.Red) }, save);
		Assert.Equal(Color.Red.ToArgb(), Tool.Pixel(save + ".png", 7, 0).ToArgb());
		Assert.Equal(Color.Blue.ToArgb(), Tool.Pixel(save + ".png", 7, 15).ToArgb());
	}

	[Fact]
	public void NoArgumentsShowsTheUsage()
	{
		string output = Tool.Run(Exe, null);
		Assert.Contains("実行エラー:", output);
		Assert.Contains("◆ zd 使用方法", output);
		Assert.Contains("[Enter]キーを押して終了...", output);
	}

	[Fact]
	public void BadArgumentShowsUsageAndValidFilesAreStillDone()
	{
		string dir = Tool.NewDir();
		string save = MakeSave(dir, "v.xml", "");
		string output = Tool.Run(Exe, null, "nothing-here", save);
		Assert.Contains("不正な引数：nothing-here", output);
		Assert.Contains("◆ zd 使用方法", output);
		Assert.True(File.Exists(save + ".png"));
	}

	[Fact]
	public void FilesWithoutAStudioSaveAreRefused()
	{
		string dir = Tool.NewDir();
		File.WriteAllText(Path.Combine(dir, "nothumb.xml"), "<SaveData><Title>a</Title></SaveData>");
		File.WriteAllBytes(Path.Combine(dir, "plain.png"), Tool.Png(8, Color.Blue));

		string output = Tool.Run(Exe, null, dir);

		// The spacing in these expected lines is exact, so any change to the output's column
		// padding breaks the test.
		string refused = "\n    エラー：　　処理対象外のファイルです。";
		Assert.Contains("[StudioModeXML -> PNG]: nothumb.xml                  " + dir + refused, output);
		Assert.Contains("[PNG -> x]: plain.png    " + dir + refused, output);
		Assert.DoesNotContain("完了", output);
		// Nothing is written, so only the two inputs remain.
		Assert.Equal(2, Directory.GetFiles(dir).Length);
	}

	[Fact]
	public void ExistingOutputIsNeverOverwritten()
	{
		string dir = Tool.NewDir();
		string save = MakeSave(dir, "e_05_06.xml", "");
		Tool.Run(Exe, null, save);
		// Renamed so that converting it back targets SaveData_05_06.xml, which is then made to
		// exist.
		File.Move(save + ".png", Path.Combine(dir, "p_05_06.png"));
		// Recreates the forward output, so both directions collide with an existing file.
		File.WriteAllText(save + ".png", "old");
		File.WriteAllText(Path.Combine(dir, "SaveData_05_06.xml"), "old");

		string output = Tool.Run(Exe, null, save, Path.Combine(dir, "p_05_06.png"));

		// One refusal for each direction.
		Assert.Equal(2, Tool.Count(output, "出力ファイルと同一名称のファイルがあるため処理を中止しました。"));
		Assert.Equal("old", File.ReadAllText(save + ".png"));
		Assert.Equal("old", File.ReadAllText(Path.Combine(dir, "SaveData_05_06.xml")));
	}

	[Fact]
	public void DebugLogWritesWhatItCollected()
	{
		// DebugLog's members are handed over as delegates and exercised by the helper.
		Tool.CheckDebugLog(DebugLog.AppendBuf, DebugLog.AppendText, DebugLog.WriteDebugLog);
	}
}
