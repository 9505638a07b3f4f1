/*
 * Builds and reads the private PNG chunk that lists, as one compressed text line, the data chunks
 * written with it. Writers append each USAConvDataChunk and then call CreateUSAConvTable, which
 * builds the line from the list as it is at that moment. GetChunks then returns the table followed
 * by the data chunks in the order they were appended. Readers copy a generic chunk in and use
 * GetTableTextLine; reading does not fill the chunk list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace briteza
{
	/// ---------------------------------------------------------------------------------------------
	public class USAConvTableChunk : PNGChunk
	{
		protected string pszTableHeader;
		protected List<USAConvDataChunk> hListDataChunks;
		protected bool flgEnableWatermark;
	
		//-----------------------------------------------------------------------------------------
		public USAConvTableChunk(){
			hEnc = Encoding.GetEncoding("UTF-8");
			hListDataChunks = new List<USAConvDataChunk>();
		}
		//-----------------------------------------------------------------------------------------
		public USAConvTableChunk(PNGChunk hRHS){
			hEnc = Encoding.GetEncoding("UTF-8");
			hListDataChunks = new List<USAConvDataChunk>();
	
			var buf = hRHS.GetBinary();
			ReadFromBinary(buf, 0);
		}
	
		//-----------------------------------------------------------------------------------------
		public void CreateUSAConvTable(string header, bool watermark)
		{
			pszTableHeader = header;
			flgEnableWatermark = watermark;
			pnHeader = hEnc.GetBytes(PNGFile.PNGChunkHeader_PriUSAConvTable);
			var str = CreateTableLineText();
			// Chunks appended after this call are missing from the stored line until
			// CreateUSAConvTable runs again.
			pnData = ZLibCompresser.CompressText(str);
			nLength = (uint)pnData.Length;
			SetCRC32();
		}
	
		//-----------------------------------------------------------------------------------------
		public void AppendDataChunk(USAConvDataChunk chunk)
		{
			hListDataChunks.Add(chunk);
		}
	
		//-----------------------------------------------------------------------------------------
		protected string CreateTableLineText()
		{
			var sb = new StringBuilder();
			// Example: header "Cfg", two chunks and the watermark flag give
			// "/Cfg:C2:W/StudioXML:S1234:T/Preset:S500:B".
			sb.AppendFormat("/{0}:C{1}:", pszTableHeader, hListDataChunks.Count);
			if (flgEnableWatermark) {
				sb.Append("W");  //専用チャンクが存在する事がわかるように調整
			}
			foreach (var chunk in hListDataChunks) {
				sb.AppendFormat("/{0}:S{1}:{2}", chunk.DataName, chunk.SourceDataSize, chunk.DataTypeFlg);
			}
	
			return sb.ToString();
		}
	
		//-----------------------------------------------------------------------------------------
		public PNGChunk[] GetChunks()
		{
			var ret = new List<PNGChunk>();
			ret.Add(this);
			ret.AddRange(hListDataChunks.ToArray());
			return ret.ToArray();
		}
	
		//-----------------------------------------------------------------------------------------
		public string GetTableTextLine()
		{
			string ret = ZLibCompresser.DecompressText(pnData);
			return ret;
		}
	
	}
}
