using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;

// Helpers shared by the job tests: files made in a temporary folder, and the program run under
// mono as a user runs it, from its own copy so that watermark images stay with one test.
static class Tool
{
	public static string NewDir()
	{
		string dir = Path.Combine(Path.GetTempPath(), "zdtest_" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(dir);
		return dir;
	}

	public static byte[] Png(int size, Color color)
	{
		using (Bitmap bmp = new Bitmap(size, size)) {
			using (Graphics g = Graphics.FromImage(bmp)) {
				g.Clear(color);
			}
			MemoryStream ms = new MemoryStream();
			bmp.Save(ms, ImageFormat.Png);
			return ms.ToArray();
		}
	}

	public static Color Pixel(string png, int x, int y)
	{
		using (Bitmap bmp = new Bitmap(new MemoryStream(File.ReadAllBytes(png)))) {
			return bmp.GetPixel(x, y);
		}
	}

	public static string SaveXml(string title, byte[] thumbnail)
	{
		return "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<SaveData>\r\n\t<Title>" + title + "</Title>\r\n\t<Thumbnail>"
			+ Convert.ToBase64String(thumbnail) + "</Thumbnail>\r\n\t<Maid>メイド</Maid>\r\n</SaveData>\r\n";
	}

	/// <summary>Runs exe (beside the tests) with its stdin closed; watermarks are "name" and image
	/// pairs put in its #Data/Watermark first. Returns what it printed.</summary>
	public static string Run(string exe, object[] watermarks, params string[] args)
	{
		string app = NewDir();
		File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe), Path.Combine(app, exe));
		string wm = Path.Combine(app, "#Data", "Watermark");
		Directory.CreateDirectory(wm);
		for (int i = 0; watermarks != null && i < watermarks.Length; i += 2) {
			File.WriteAllBytes(Path.Combine(wm, (string)watermarks[i]), (byte[])watermarks[i + 1]);
		}

		ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Path.Combine(app, exe) + "\" "
			+ string.Join(" ", args.Select(a => "\"" + a + "\"")));
		psi.UseShellExecute = false;
		psi.RedirectStandardInput = true;
		psi.RedirectStandardOutput = true;
		psi.RedirectStandardError = true;
		psi.StandardOutputEncoding = Encoding.UTF8;
		psi.EnvironmentVariables["MONO_IOMAP"] = "all";
		psi.EnvironmentVariables["LANG"] = "C.UTF-8";
		using (Process p = Process.Start(psi)) {
			p.StandardInput.Close();
			string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
			p.WaitForExit();
			return output;
		}
	}

	/// <summary>A usaconv Ver1.0 PNG of thumb carrying xml; zTXt makes a zTXt chunk's bytes from
	/// a keyword and a text.</summary>
	public static byte[] Ver100Png(byte[] thumb, string xml, Func<string, string, byte[]> zTXt)
	{
		return thumb.Take(thumb.Length - 12).Concat(zTXt("USAConvStudioXML", xml))
			.Concat(zTXt("USAConvTable", "x/usaconv2:C1/T1:S" + xml.Length + ":XML")).Concat(thumb.Skip(thumb.Length - 12)).ToArray();
	}

	public static int Count(string text, string part)
	{
		return text.Split(new[] { part }, StringSplitOptions.None).Length - 1;
	}

	// The same checks for the DebugLog of either program
	public static void CheckDebugLog(Action<string, byte[]> appendBuf, Action<string, string> appendText, Action<string> write)
	{
		string dir = NewDir();
		appendBuf("buf", Enumerable.Range(0, 40).Select(i => (byte)i).ToArray());
		appendText("text", "1\r\n2\n3\n4\n5\n6");
		write(dir);

		string log = File.ReadAllText(Path.Combine(dir, "DebugLog.txt")).Replace("\r", "");
		Xunit.Assert.Contains("[buf]\n00 01 02 03 04 05 06 07  -  08", log);
		Xunit.Assert.Contains("1F \n", log);
		Xunit.Assert.DoesNotContain(" 20 ", log);
		Xunit.Assert.EndsWith("[text]\n1\n2\n3\n4\n5\n\n", log);
	}
}
