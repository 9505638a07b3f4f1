/*
 * Builds the index chunk that lists embedded data chunks as compressed text and bundles them for
 * output. Data chunks must be appended before CreateUSAConvTable, because the count and entries
 * are fixed into pnData at that point. GetChunks returns this table first, then the data chunks in
 * append order. On input, GetTableTextLine decompresses the stored text.
 */
using System.IO.Compression;
using System.Drawing.Imaging;
using System;
using System.Collections.Generic;
using System.Text;

namespace usaconv2 {
	//USAConv table chunk 
	public class USAConvTableChunk : PNGChunk {
		//Protected
		protected string			pszTableHeader;
		protected List<USAConvDataChunk>	hListDataChunks;
		protected bool				flgEnableWatermark;

		//Public
		//CTOR
		public USAConvTableChunk () : base () {
			hEnc = System.Text.Encoding.GetEncoding ("UTF-8");
			hListDataChunks = new List<USAConvDataChunk>();
		}
		/// <summary>
		/// Only raw bytes are copied; the data chunk list stays empty on this path.
		/// </summary>
		public USAConvTableChunk (PNGChunk hRHS) : base () {
			hEnc = System.Text.Encoding.GetEncoding ("UTF-8");
			hListDataChunks = new List<USAConvDataChunk>();

			byte[] tmp = hRHS.GetBinary ();
			this.ReadFromBinary (tmp, 0);
		}
		
		
		//Functions
		//Create - use on output from master file
		public void CreateUSAConvTable (string header, bool watermark) {
			this.pszTableHeader = header;
			this.flgEnableWatermark = watermark;
			
			this.pnHeader = this.hEnc.GetBytes (PNGFile.PNGChunkHeader_PriUSAConvTable);
			string tmp = this.CreateTableLineText();
			this.pnData = ZLibCompresser.CompressText (tmp);
			
			this.nLength = (uint)this.pnData.Length;
			this.SetCRC32 ();
		}

		public void AppendDataChunk (USAConvDataChunk chunk) {
			hListDataChunks.Add (chunk);
		}

		protected string CreateTableLineText () {
			StringBuilder builder = new StringBuilder();

			// Header H, two chunks and watermark on give /H:C2:W/a:S100:T/b:S20:B; without
			// watermark the W after C2: is left out.
			builder.AppendFormat ("/{0}:C{1}:", this.pszTableHeader, this.hListDataChunks.Count);
			if (this.flgEnableWatermark) {
				builder.Append ("W");
			}
			foreach (var chunk in this.hListDataChunks) {
				builder.AppendFormat ("/{0}:S{1}:{2}", chunk.DataName, chunk.SourceDataSize, chunk.DataTypeFlg);
			}
			string s = builder.ToString();
			return s;
		}

		//Get concatenated binary chunks 
		public PNGChunk[] GetChunks () {
			List<PNGChunk> hListChunk = new List<PNGChunk>();

			hListChunk.Add (this);
			hListChunk.AddRange (this.hListDataChunks.ToArray());

			return (hListChunk.ToArray());
		}
											 
		//Use on follower build
		public string GetTableTextLine () {
			string tmp = ZLibCompresser.DecompressText (this.pnData);
			return (tmp);
		}	
	}

}
