/*
 * Loads preset watermark images from a directory and stamps them onto PNG images. The constructor
 * scans files matching the search filter and reads a position tag and a target tag from each name.
 * It marks the matching slot in pflgEnableWatermark and loads the file into that slot's
 * SPresetBitmaps entry for each target named. WriteWatermark decodes a master PNG, draws the
 * requested type's bitmap from every enabled slot, and returns the re-encoded PNG.
 */
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;

namespace usaconv2 {
	//PresetWatermarkControl
	public class PresetWatermarkControl : WatermarkControl {
		//Enum 
		public enum EPresetType : int {
			Body = 0,
			Cloth,
			Double,
		}
		
		//Image Holders 
		public struct SPresetBitmaps {
			public Bitmap hBMPBody;
			public Bitmap hBMPCloth;
			public Bitmap hBMPDouble;
		}
		protected SPresetBitmaps[] phPresetWatermarkBMPs;
		
		//File search filter 
		protected readonly string pszWatermarkSearchFilter_Preset = "usaconv_wmp_*.png";

		//Constructor
		protected PresetWatermarkControl () : base () {}
		public PresetWatermarkControl (string target) : base () {
			this.flgEnableWatermark = false;
			// Nine slots, one per horizontal and vertical pair; slot index comes from
			// IndexConverter.
			this.pflgEnableWatermark = new bool[nWatermarkPositionCount];
			this.phPresetWatermarkBMPs = new SPresetBitmaps[nWatermarkPositionCount];
			
			for (int i = 0; i < this.phPresetWatermarkBMPs.Length; i++) {
				this.phPresetWatermarkBMPs[i].hBMPBody = null;
				this.phPresetWatermarkBMPs[i].hBMPCloth = null;
				this.phPresetWatermarkBMPs[i].hBMPDouble = null;
			}
			
			//Search files 
			string[] files = System.IO.Directory.GetFiles (target, this.pszWatermarkSearchFilter_Preset);
			
			// Names split on underscore: for usaconv_wmp_RB_BC, fields[2] is the position tag RB
			// and fields[3] the target tag BC; shorter names are skipped.
			foreach (var ent in files) {
				string fname = System.IO.Path.GetFileNameWithoutExtension (ent);
				string[] fields = fname.Split ('_');
				
				// With no position letter in the tag, the slot is Left and Top; these instance
				// fields keep the last file's values.
				this.flgWatermarkHolPos = EWatermarkHolPos.Left;
				this.flgWatermarkVerPos = EWatermarkVerPos.Top;
				if (fields.Length > 3) {
					//Watermark name only wmp_tag__XXT_BDC.png 
					string tag = fields[2];
					
					//Holizontal parameter 
					int idx = tag.IndexOf ("C");
					if (idx >= 0) {
						this.flgWatermarkHolPos = EWatermarkHolPos.Center;
					}
					idx = tag.IndexOf ("R");
					if (idx >= 0) {
						this.flgWatermarkHolPos = EWatermarkHolPos.Right;
					}
					
					//Vertical parameter 
					idx = tag.IndexOf("M");
					if(idx >= 0) {
						this.flgWatermarkVerPos = EWatermarkVerPos.Middle;
					}
					idx = tag.IndexOf ("B");
					if (idx >= 0) {
						this.flgWatermarkVerPos = EWatermarkVerPos.Bottom;
					}
					
					//Setting params 
					int ridx = this.IndexConverter (this.flgWatermarkHolPos, this.flgWatermarkVerPos);
					this.pflgEnableWatermark[ridx] = true;
					this.flgEnableWatermark = true;
					
					//Target check 
					tag = fields[3];
					idx = tag.IndexOf ("B");
					if (idx >= 0) {
						this.phPresetWatermarkBMPs[ridx].hBMPBody = (Bitmap)Bitmap.FromFile (ent);
					}
					idx = tag.IndexOf ("C");
					if (idx >= 0) {
						this.phPresetWatermarkBMPs[ridx].hBMPCloth = (Bitmap)Bitmap.FromFile (ent);
					}
					idx = tag.IndexOf ("D");
					if (idx >= 0) {
						this.phPresetWatermarkBMPs[ridx].hBMPDouble = (Bitmap)Bitmap.FromFile (ent);
					}
				}
			}
		}
		
		//Write PNG
		public byte[] WriteWatermark (EPresetType type, byte[] pnMasterPNGBuf) {
			//Convert bytes to bitmap
			MemoryStream fs = new MemoryStream (pnMasterPNGBuf);
			Bitmap bmp = (Bitmap)Bitmap.FromStream (fs);
			
			Graphics gr = System.Drawing.Graphics.FromImage (bmp);
			
			//Render writing bitmap 
			//Template 
			for (int i = 0; i < this.pflgEnableWatermark.Length; i++) {
				
				//Bitmap for current template
				if (this.pflgEnableWatermark [i] == false) {
					continue;
				}
				Bitmap tmphBMP = null;
				switch (type) {
				case EPresetType.Body:
					tmphBMP = this.phPresetWatermarkBMPs [i].hBMPBody;
					break;
				case EPresetType.Cloth:
					tmphBMP = this.phPresetWatermarkBMPs [i].hBMPCloth;
					break;
				case EPresetType.Double:
					tmphBMP = this.phPresetWatermarkBMPs [i].hBMPDouble;
					break;
				default:
					//Nothing to do
					break;
				}
				// An enabled slot can still lack the requested type, e.g. a file naming only B
				// leaves Cloth and Double null.
				if (tmphBMP == null) {
					continue;
				}
				
				//Drawing offset 
				int xoffs = 0;
				int yoffs = 0;
				
				//Index convert 
				int idxw = i % 3;
				int idxh = i / 3;
				
				//WarmarkHolizontalEnum parameter 
				switch (idxw) {
				case 0:
					xoffs = 0;
					break;
				case 1:
					// An 800-pixel master and a 200-pixel watermark give (800 - 200) / 2 = 300; a
					// wider watermark clamps to 0.
					xoffs = Math.Max (0, (bmp.Width - tmphBMP.Width)) / 2;
					break;
				case 2:
				default:
					xoffs = Math.Max (0, (bmp.Width - tmphBMP.Width));
					break;
				}
				//WatermarkVerticalEnum parameter 
				switch (idxh) {
				case 0:
					yoffs = 0;
					break;
				case 1:
					yoffs = Math.Max (0, (bmp.Height - tmphBMP.Height)) / 2;
					break;
				case 2:
				default:
					yoffs = Math.Max (0, (bmp.Height - tmphBMP.Height));
					break;
				}
				
				//Graphics
				tmphBMP.SetResolution (gr.DpiX, gr.DpiY);
				gr.DrawImageUnscaled (tmphBMP, xoffs, yoffs);
			}
			gr.Dispose ();
			
			//Convert result to bytes 
			MemoryStream wfs = new MemoryStream ();
			bmp.Save (wfs, ImageFormat.Png);
			bmp.Dispose ();
			// The stream is disposed after the bitmap, because a Bitmap read from a stream needs
			// it open for its lifetime.
			fs.Dispose ();
			byte[] pnWriteBuf = wfs.ToArray ();
			return pnWriteBuf;
		}
	} //class end
}
