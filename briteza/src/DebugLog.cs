/*
 * Collects debug text in one static buffer and saves it as a UTF-8 file on request. AppendBuf and
 * AppendText add titled sections and WriteDebugLog writes the whole buffer; nothing here ever
 * clears it, so each write holds everything appended since startup.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;

namespace briteza
{
	/// <summary>
	/// デバッグログクラス
	/// </summary>
	public static class DebugLog
	{
		public static StringBuilder  hSB;

		static DebugLog() {
			hSB = new StringBuilder();
		}

		public static void WriteDebugLog(string directory) {
			string outputname = directory + @"\DebugLog.txt";
			Encoding enc = Encoding.GetEncoding("UTF-8");
			File.WriteAllText(outputname, hSB.ToString(), enc);
		}

		public static void AppendBuf(string title, byte[] pnBuf) {

			hSB.AppendFormat("[{0}]\n", title);
			// Only the first 32 bytes are dumped, 16 per line, with " -  " after the eighth byte
			// of each line.
			int num = Math.Min(32, pnBuf.Length);
			for (int i = 0; i < num; i++) {
				hSB.AppendFormat("{0:X02} ", pnBuf[i]);
				int rem = (i % 16);
				if (rem == 7) {
					hSB.Append(" -  ");
				}
				if (rem == 15) {
					hSB.AppendLine("");
				}
			}
			hSB.AppendLine("\n");
		}

		public static void AppendText(string title, string text) {

			hSB.AppendFormat("[{0}]\n", title);
			// Carriage returns are stripped so CRLF text splits like LF text, and only the first
			// five lines are kept.
			string[] ppLines = text.Replace("\r", "").Split('\n');
			int num = Math.Min(5, ppLines.Length);
			for (int i = 0; i < num; i++) {
				hSB.AppendLine(ppLines[i]);
			}
			hSB.AppendLine("");
		}
	}
}
