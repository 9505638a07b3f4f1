/*
 * Collects debug output in one shared static buffer and writes it out on demand. AppendBuf and
 * AppendText each add a bracketed title and a short excerpt, and WriteDebugLog saves everything
 * gathered so far as UTF-8 into DebugLog.txt in the given directory.
 */
using System;
using System.Text;
using System.IO;

namespace usaconv2
{
	public static class DebugLog
	{
		static public StringBuilder hSB;

		static DebugLog()
		{
			hSB = new StringBuilder();
		}

		public static void WriteDebugLog(string directory)
		{
			//書き出し
			string fullpath = directory + "\\DebugLog.txt";
			Encoding hEnc = Encoding.GetEncoding("UTF-8");
			File.WriteAllText(fullpath, hSB.ToString(), hEnc);
		}

		public static void AppendBuf(string title, byte[] pnBuf)
		{
			hSB.AppendFormat("[{0}]\n", title);

			//バイナリ. 最初の32文字まで表記
			int len = Math.Min(32, pnBuf.Length);
			// Each row holds 16 bytes, with " -  " after the eighth; a 20-byte buffer gives one
			// full row and then four bytes on a second row.
			for (int i = 0; i < len; i++) {
				hSB.AppendFormat("{0:X02} ", pnBuf[i]);

				int index = i % 16;
				if (index == 7) {
					hSB.Append(" -  ");
				}

				if (index == 15) {
					hSB.AppendLine("");
				}
			}

			hSB.AppendLine("\n");
		}

		public static void AppendText(string title, string text)
		{
			hSB.AppendFormat("[{0}]\n", title);

			//書く. これも最初の数行だけ
			string[] buf = text.Replace("\r", "").Split('\n');
			for (int i = 0; i < 5 && i < buf.Length; i++) {
				hSB.AppendLine(buf[i]);
			}

			hSB.AppendLine("");
		}
	}

}
