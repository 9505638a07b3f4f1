/*
 * Converts text to the numeric types with TryParse and returns a fallback when the text is null,
 * not a number or out of range for the type. The fallback is given by the caller, or is 0 in the
 * one-argument overloads. Each failure also prints one line to the console through ShowError. The
 * language of that line depends on the shared static flag flgEnableShowMessage.
 */
using System;
using System.Security.Cryptography;

namespace briteza
{
	/// ---------------------------------------------------------------------------------------------
	public static class InlineParser
	{
		//-----------------------------------------------------------------------------------------
		// ※)constのくくりでの定義は、CIL上でリテラル展開される結果、利用者側でのCIL粒度での高速化が望めないため⇒staticへ変更
		//-----------------------------------------------------------------------------------------
		public static bool flgEnableShowMessage;
		//-----------------------------------------------------------------------------------------
	
		//-----------------------------------------------------------------------------------------
		static InlineParser(){
			//---------------------------------
			flgEnableShowMessage = true;
		}
	
		//-----------------------------------------------------------------------------------------
		public static short ToShort( string input, short error)
		{
			// Range example: "40000" does not fit in a short, so TryParse fails and
			// ToShort("40000", 7) returns 7 and prints the input.
			short v;
			bool ret = short.TryParse(input, out v);
			if (!ret) {
				v = error;
				ShowError(input);
			}
			return v;
		}
	
		//-----------------------------------------------------------------------------------------
		public static ushort ToUShort( string input, ushort error)
		{
			// Negative text fails for the unsigned types, so ToUShort("-1", 5) returns 5 and
			// prints "-1".
			ushort v;
			bool ret = ushort.TryParse(input, out v);
			if (!ret) {
				v = error;
				ShowError(input);
			}
			return v;
		}
	
		//-----------------------------------------------------------------------------------------
		public static short ToShort(string input)
		{
			// A failed parse returns 0, the same value as a parsed "0". A caller that must tell
			// the two apart uses the two-argument overload with a fallback that cannot occur.
			return ToShort(input, 0);
		}
		//-----------------------------------------------------------------------------------------
		public static ushort ToUShort(string input)
		{
			return ToUShort(input, 0);
		}
		//-----------------------------------------------------------------------------------------
		public static int ToInt(string input, int error)
		{
			int v;
			// TryParse without culture or style arguments accepts only an optional sign and
			// digits, with surrounding white space. So "1,000" and "1.5" both fail and give the
			// fallback.
			bool ret = int.TryParse(input, out v);
			if (!ret) {
				v = error;
				ShowError(input);
			}
			return v;
		}
		//-----------------------------------------------------------------------------------------
		public static uint ToUInt(string input, uint error)
		{
			uint v;
			bool ret = uint.TryParse(input, out v);
			if (!ret) {
				v = error;
				ShowError(input);
			}
			return v;
		}
		//-----------------------------------------------------------------------------------------
		public static int ToInt(string input)
		{
			return ToInt(input, 0);
		}
		//-----------------------------------------------------------------------------------------
		public static uint ToUInt(string input)
		{
			return ToUInt(input, 0);
		}
		//-----------------------------------------------------------------------------------------
		public static long ToLong( string input, long error)
		{
			long v;
			bool ret = long.TryParse(input, out v);
			if (!ret) {
				v = error;
				ShowError(input);
			}
			return v;
		}
	
		//-----------------------------------------------------------------------------------------
		public static ulong ToULong( string input, ulong error)
		{
			ulong v;
			bool ret = ulong.TryParse(input, out v);
			if (!ret) {
				v = error;
				ShowError(input);
			}
			return v;
		}
	
		//-----------------------------------------------------------------------------------------
		public static long ToLong(string input)
		{
			return ToLong(input, 0);
		}
		//-----------------------------------------------------------------------------------------
		public static ulong ToULong(string input)
		{
			return ToULong(input, 0);
		}
	
		//-----------------------------------------------------------------------------------------
		public static float ToFloat(string input, float error)
		{
			float v;
			// Float and double parsing use the current culture, so the accepted decimal separator
			// depends on the machine's settings; "1.5" can fail where the separator is a comma.
			bool ret = float.TryParse(input, out v);
			if (!ret) {
				v = error;
				ShowError(input);
			}
			return v;
		}
		//-----------------------------------------------------------------------------------------
		public static float ToFloat(string input)
		{
			return ToFloat(input, 0.0f);
		}
		//-----------------------------------------------------------------------------------------
		public static double ToDouble(string input, double error)
		{
			double v;
			bool ret = double.TryParse(input, out v);
			if (!ret) {
				v = error;
				ShowError(input);
			}
			return v;
		}
		//-----------------------------------------------------------------------------------------
		public static double ToDouble(string input)
		{
			return ToDouble(input, 0);
		}
        
		//-----------------------------------------------------------------------------------------
		private static void ShowError(string input)
		{
			// The static constructor sets flgEnableShowMessage to true before any use of the
			// class, so the Japanese message is the default. A caller that sets the flag to false
			// gets the short English line instead. Both branches write to standard output and only
			// the text differs.
			if (flgEnableShowMessage) {
				Console.WriteLine("[エラー] : 次の文字列「{0}」を数値に変換できません。", input);
			} else {
				Console.WriteLine("[InlineParser]: Error {0}", input);
			}
		}

	}
}
