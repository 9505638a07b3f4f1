/*
 * Shares two process-wide watermark controllers as static fields, both initially null.
 */
using System.IO.Compression;

namespace usaconv2 {
	public static class GlobalDef {
		//Global Resources
		public static WatermarkControl hWatermarkStudioXML = null;
		public static PresetWatermarkControl hWatermarkPreset = null;
	}
	
}
