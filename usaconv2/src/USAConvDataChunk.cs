/*
 * Wraps one embedded file as a custom PNG chunk. On output, CreateUSAConvDataChunk compresses the
 * payload and stores it in pnData behind a 16-byte header of index, type, primary flags and
 * secondary flags, then sets the CRC. On input, the chunk is copied from a generic PNGChunk, and
 * CheckMetaData must run first: it parses the table entry for the expected size and flag, unpacks
 * the header and checks the type. GetText, WriteFile and GetOutputFilePath then rely on
 * pnElementDataBuf, nDataType and nExpectRawDataSize set there.
 */
using System.IO;
using System.IO.Compression;
using System.Drawing.Imaging;
using System;
using System.Text;

namespace usaconv2 {
	//USAConv data chunk defines a full set that will be a result of PNG file pickup 
	public class USAConvDataChunk : PNGChunk {
		/// <summary>
		/// Type IDs stored in the chunk header and mapped to one-letter table flags by
		/// GetDataTypeFlg.
		/// </summary>
		public const int TYPE_UNKNOWN = 0;
		public const int TYPE_StudioXML = 1;
		public const int TYPE_Preset = 2;
		public const int TYPE_ExtPreset = 3;
		public const int TYPE_MultipleMaidsData = 4;
		public const int TYPE_MultipleMaidsImage = 5;
		public const int TYPE_MultipleMaidsFace = 6;
		public const int TYPE_StudioExXML = 7;
		
		//Data types picked up by USAConvPNGFile 
		public enum EUSAConvDataType : int {
			StudioXML = TYPE_StudioXML,
			StudioXML_ExPresetData = TYPE_StudioExXML,
		}
		
		//Chunk Public flag 
		//Raw Data size
		//4byte
		public const uint FLG_TextData =    0x80000000;
		
		//Data compression algorithms
		//Defines source file compression
		//Custom data must be decoded from outside of libPNGfile
		//4byte
		public const uint FLG_Compress =    0x40000000;
		
		//Separation Flags 
		//Defines whether file is devided into several data chunks
		//Merge all data chunks in headder and data to select only one file to merge 
		//4byte
		public const uint FLG_Separate =    0x00000001;
		
		//Protected
		protected bool 			flgIsTextSourceChunk;
		protected uint			nSourceDataSize;

		protected string		pszDataName;
		protected int			nDataIndex;
		protected int			nDataType;
		protected uint			flgPrimary;
		protected uint			flgSecondary;
		protected byte[]		pnElementDataBuf;
		//Data integrity check
		protected uint			nExpectRawDataSize;
		
		//Public
		public string DataName {
			get {
				return this.pszDataName;
			}
			private set {}
		}
		public uint SourceDataSize {
			get {
				return this.nSourceDataSize;
			}
			private set {}
		}
		public string DataTypeFlg {
			get {
				return this.GetDataTypeFlg();
			}
			private set {}
		}
		
		//CTOR
		public USAConvDataChunk () : base () {
			//Parent initialize
			this.hEnc = System.Text.Encoding.GetEncoding ("UTF-8");
			
			this.flgIsTextSourceChunk = false;
			this.nSourceDataSize = 0;
		}
		/// <summary>
		/// Only raw chunk bytes are copied here; nDataType and the payload buffer stay unset until
		/// CheckMetaData unpacks the header.
		/// </summary>
		public USAConvDataChunk (PNGChunk hRHS) : base () {
			byte[] tmp = hRHS.GetBinary ();
			this.ReadFromBinary (tmp, 0);
		}
		
		//Functions 
		//Create - use on output from master file
		public void CreateUSAConvDataChunk (string name, int index, int type, uint flg, string data) {
			byte[] buf = this.hEnc.GetBytes (data);
			this.flgIsTextSourceChunk = true;
			// Stores the character count, not the UTF-8 byte count: "été" records 3 though it
			// encodes to 5 bytes, matching the string-length checks made when text types are read
			// back.
			this.nSourceDataSize = (uint)data.Length;
			// The binary overload overwrites flgPrimary with flg | FLG_Compress, so the text flag
			// goes in with flg too.
			this.flgPrimary = this.flgPrimary | FLG_TextData;
			this.CreateUSAConvDataChunk (name, index, type, flg | FLG_TextData, buf);
		}
		public void CreateUSAConvDataChunk (string name, int index, int type, uint flg, byte[] data) {
			// The text overload has already stored a character count and set flgIsTextSourceChunk,
			// so only binary sources record their byte count here.
			if (this.flgIsTextSourceChunk == false) {
				//Build for data source is binary 
				this.nSourceDataSize = (uint)data.Length;
			}
			
			this.pszDataName = name;
			this.nDataIndex = index;
			this.nDataType = type;
			this.flgPrimary = flg | FLG_Compress;
			this.flgSecondary = 0;
			this.pnElementDataBuf = ZLibCompresser.CompressBinary (data);
			
			//Misc params 
			this.pnHeader = this.hEnc.GetBytes (PNGFile.PNGChunkHeader_PriUSAConvData);
			// Length is the 16-byte header plus compressed payload, e.g. 100 compressed bytes give
			// 116 with the payload at offset 16; the field order below must match
			// AttachUSAConvDataChunkMetaData.
			this.nLength = (uint)(this.pnElementDataBuf.Length + 16);
			this.pnData = new byte[this.nLength];
			
			//Metadata chunk serializer 
			int cursor = 0;
			byte[] byteval = null;
			byteval = System.BitConverter.GetBytes (this.nDataIndex);
			System.Buffer.BlockCopy (byteval, 0, this.pnData, cursor, byteval.Length);
			cursor += byteval.Length;
			byteval = System.BitConverter.GetBytes (this.nDataType);
			System.Buffer.BlockCopy (byteval, 0, this.pnData, cursor, byteval.Length);
			cursor += byteval.Length;
			byteval = System.BitConverter.GetBytes (this.flgPrimary);
			System.Buffer.BlockCopy (byteval, 0, this.pnData, cursor, byteval.Length);
			cursor += byteval.Length;
			byteval = System.BitConverter.GetBytes (this.flgSecondary);
			System.Buffer.BlockCopy (byteval, 0, this.pnData, cursor, byteval.Length);
			cursor += byteval.Length;
			System.Buffer.BlockCopy (this.pnElementDataBuf, 0, this.pnData, cursor, this.pnElementDataBuf.Length);
			
			this.SetCRC32 ();
		}
		
		/// <summary>
		/// Gives the letter written into the table line and compared by CheckMetaData: T for
		/// text-carried types, B for binary presets, N for unknown or unlisted IDs.
		/// </summary>
		protected string GetDataTypeFlg () {
			string flg = string.Empty;
			switch (this.nDataType) {
			case TYPE_StudioXML:
			case TYPE_StudioExXML:
				flg = "T";
				break;
			case TYPE_Preset:
				flg = "B";
				break;
			case TYPE_ExtPreset:
				flg = "T";
				break;
			case TYPE_MultipleMaidsData:
				flg = "T";
				break;
			case TYPE_MultipleMaidsImage:
				flg = "T";
				break;
			case TYPE_MultipleMaidsFace:
				flg = "T";
				break;
			case TYPE_UNKNOWN:
			default:
				flg = "N";
				break;
			}
			return flg;
		}

		//Reassembling in USAConv internal class 
		//Meta data cannot be included	
		public bool CheckUSAConvDataChunkTypeID (int id) {
			return (this.nDataType == id);
		}
		public string GetText () {
			string text = ZLibCompresser.DecompressText (this.pnElementDataBuf);
			return text;
		}
		public string GetStudioXMLText () {
			string text = ZLibCompresser.DecompressText (this.pnElementDataBuf);
			//Integrity error gives empty text 
			if (text.Length != this.nExpectRawDataSize) {
				text = string.Empty;
			}
			return text;
		}
		protected void AttachUSAConvDataChunkMetaData () {
			// Reads the four 4-byte header fields in the order the binary CreateUSAConvDataChunk
			// writes them and takes every byte after them as the compressed payload; pnData must
			// hold at least 16 bytes.
			int cursor = 0;
			this.nDataIndex = System.BitConverter.ToInt32 (this.pnData, cursor);
			cursor += 4;
			this.nDataType = System.BitConverter.ToInt32 (this.pnData, cursor);
			cursor += 4;
			this.flgPrimary = System.BitConverter.ToUInt32 (this.pnData, cursor);
			cursor += 4;
			this.flgSecondary = System.BitConverter.ToUInt32 (this.pnData, cursor);
			cursor += 4;
			this.pnElementDataBuf = new byte[this.pnData.Length - 16];
			System.Buffer.BlockCopy (this.pnData, cursor, this.pnElementDataBuf, 0, this.pnElementDataBuf.Length);
		}

		/// <summary>
		/// Returns true on error and false when valid. An entry like X:S1234:T, where X is a known
		/// section name, gives an expected size of 1234 and flag T; both the type and flag must
		/// agree with the chunk header.
		/// </summary>
		public bool CheckMetaData (string pszFieldLine) {
			string[] fields = pszFieldLine.Split (':');
			if (fields.Length < 3) {
				return true;
			}
			//base definition 
			int temp = 0;
			if(fields[0] == StudioXML.pszInsidePNGSectionName_StudioXML) {
				temp = USAConvDataChunk.TYPE_StudioXML;
			} else if (fields[0] == StudioXML.pszInsidePNGSectionName_StudioExXML) {
				temp = USAConvDataChunk.TYPE_StudioExXML;
			} else if(fields[0] == PresetFile.pszInsidePNGSectionName_Preset) {
				temp = USAConvDataChunk.TYPE_Preset;
			} else if(fields[0] == PresetFile.pszInsidePNGSectionName_ExtPreset) {
				temp = USAConvDataChunk.TYPE_ExtPreset;
			}
			// An unmatched section name leaves temp at TYPE_UNKNOWN, which only a chunk whose
			// header also holds type 0 can pass.
			int tempidx = fields[1].IndexOf ("S");
			// The size field must begin with S; every S is then removed before the number is
			// parsed.
			if (tempidx != 0) {
				//Illegal size designation 
				return true;
			}
			this.nExpectRawDataSize = InlineParser.ToUInt (fields[1].Replace ("S", ""));
			string flg = fields[2].Substring (0, 1);
			
			//Setting other params from extracting data
			this.AttachUSAConvDataChunkMetaData ();
			
			//Validating 
			if (this.nDataType != temp) {
				// The header was already unpacked, so the fields stay overwritten even when
				// validation fails here.
				return true;
			}
			if (flg != this.GetDataTypeFlg ()) {
				//Illegal flag 
				return true;
			}
			return false;
		}

		/// <summary>
		/// Returns true when the decompressed length differs from the expected size, otherwise
		/// false, including for types with no case here, which write nothing. StudioXML goes
		/// through WriteAllText, which writes hEnc's preamble if it has one, while StudioExXML is
		/// written from GetBytes, which never includes one.
		/// </summary>
		public bool WriteFile (string pszWriteFilePath) {
			switch (this.nDataType) {
			case TYPE_StudioXML:
				//Text collect 
				{
					//Reading file
					string data = ZLibCompresser.DecompressText (this.pnElementDataBuf);
					//Validating
					if (data.Length != this.nExpectRawDataSize) {
						return true; //Integrity error
					}
					//Writing file 
					System.IO.File.WriteAllText (pszWriteFilePath, data, this.hEnc);
				}
				break;
			case TYPE_StudioExXML:
				//Text collect 
				{
					//Reading file
					string data = ZLibCompresser.DecompressText (this.pnElementDataBuf);
					//Validating
					if (data.Length != this.nExpectRawDataSize) {
						return true; //Integrity error
					}
					//Writing file 
					byte[] bindata = this.hEnc.GetBytes (data);
					System.IO.File.WriteAllBytes (pszWriteFilePath, bindata);
				}
				break;
			// Binary presets are checked by byte count; the other cases compare decoded character
			// counts.
			case TYPE_Preset:
				//Binary collect 
				{
					//Reading file 
					byte[] bindata = ZLibCompresser.DecompressBinary (this.pnElementDataBuf);
					//Validating
					if (bindata.Length != this.nExpectRawDataSize) {
						return true; //Integrity error
					}
					//Writing file 
					System.IO.File.WriteAllBytes (pszWriteFilePath, bindata);
				}
				break;
			case TYPE_ExtPreset:
				{
					//Reading file 
					byte[] bindata = ZLibCompresser.DecompressBinary (this.pnElementDataBuf);
					string data = this.hEnc.GetString (bindata);
					//Validating
					if (data.Length != this.nExpectRawDataSize) {
						return true; //Integrity error
					}
					//Writing file 
					System.Text.Encoding noBomHolder = new System.Text.UTF8Encoding (false);
					System.IO.File.WriteAllText (pszWriteFilePath, data, noBomHolder);
				}
				break;
			}
			return false;
		}
		
		/// <summary>
		/// Returns empty for types without a path rule; with an output directory, only the derived
		/// file name is kept and joined to it with a backslash.
		/// </summary>
		public string GetOutputFilePath (string pszMasterFilePath, string pszOptionalOutputDirectory) {
			string path = string.Empty;
			switch (this.nDataType) {
			case TYPE_StudioXML:
				path = this.GetOutputStudioXMLFilePath (pszMasterFilePath);
				break;
			case TYPE_StudioExXML:
				path = this.GetOutputStudioExXMLFilePath (pszMasterFilePath);
				break;
			case TYPE_Preset:
				path = this.GetOutputPresetFilePath (pszMasterFilePath);
				break;
			case TYPE_ExtPreset:
				path = this.GetOutputExtPresetFilePath (pszMasterFilePath);
				break;
			}
			if (path == string.Empty) {
				return string.Empty;
			}
			
			if (pszOptionalOutputDirectory != null) {
				path = pszOptionalOutputDirectory + @"\" + System.IO.Path.GetFileName (path);
			}
			return path;
		}
		
		/// <summary>
		/// Uses the second and third underscore fields of the extension-free name, padding missing
		/// ones with XX: dir\shot_01.png gives shot, 01, XX and dir\SaveData_01_XX.xml; further
		/// fields are ignored.
		/// </summary>
		protected string GetOutputStudioXMLFilePath (string pszMasterPNGFilePath) {
			//Strip file path 
			int ifieldsize = 3;
			string temppath = pszMasterPNGFilePath;
			bool flgiter = true;
			// Each pass drops one suffix until no dot remains, e.g. a_b_c.xml.png becomes
			// a_b_c.xml, then a_b_c; the first pass also drops the directory.
			while (flgiter) {
				temppath = System.IO.Path.GetFileNameWithoutExtension (temppath);
				int idxiter = temppath.IndexOf (".");
				if(idxiter < 0) {
					//Enough 
					flgiter = false;
				}
			}
			string[] fields = temppath.Split ('_');
			if (fields.Length < ifieldsize) {
				string[] tempfields = fields;
				fields = new string[ifieldsize];
				int i;
				for(i = 0; i < tempfields.Length; i++) {
					fields[i] = tempfields[i];
				}
				for(;i < fields.Length; i++) {
					fields[i] = "XX";
				}
			}
			string path = string.Format ("SaveData_{0}_{1}.xml", fields[1], fields[2]);
			path = System.IO.Path.GetDirectoryName (pszMasterPNGFilePath) + @"\" + path;
			return path;
		}
		
		/// <summary>
		/// Same name derivation as GetOutputStudioXMLFilePath, with a .xml.extension.xml suffix.
		/// </summary>
		protected string GetOutputStudioExXMLFilePath (string pszMasterPNGFilePath) {
			//Strip file path 
			int ifieldsize = 3;
			string temppath = pszMasterPNGFilePath;
			bool flgiter = true;
			while (flgiter) {
				temppath = System.IO.Path.GetFileNameWithoutExtension (temppath);
				int idxiter = temppath.IndexOf (".");
				if(idxiter < 0) {
					//Enough 
					flgiter = false;
				}
			}
			string[] fields = temppath.Split ('_');
			if (fields.Length < ifieldsize) {
				string[] tempfields = fields;
				fields = new string[ifieldsize];
				int i;
				for(i = 0; i < tempfields.Length; i++) {
					fields[i] = tempfields[i];
				}
				for(;i < fields.Length; i++) {
					fields[i] = "XX";
				}
			}
			string path = string.Format ("SaveData_{0}_{1}.xml.extension.xml", fields[1], fields[2]);
			path = System.IO.Path.GetDirectoryName (pszMasterPNGFilePath) + @"\" + path;
			return path;
		}
		
		/// <summary>
		/// Cuts the file name at its first dot, so dir\a.b.png gives dir\a.preset.
		/// </summary>
		protected string GetOutputPresetFilePath (string pszMasterPNGFilePath) {
			string path = System.IO.Path.GetFileName (pszMasterPNGFilePath);
			int indexPNGpoint = path.IndexOf (".");
			path = path.Substring (0, indexPNGpoint);
			string newPath = System.IO.Path.GetDirectoryName (pszMasterPNGFilePath) + @"\" + path + ".preset";
			return newPath;
		}
		
		/// <summary>
		/// Builds on the preset name, e.g. dir\a.png gives dir\a.preset.expreset.xml.
		/// </summary>
		protected string GetOutputExtPresetFilePath (string pszMasterFilePath) {
			string filename = System.IO.Path.GetFileName (GetOutputPresetFilePath (pszMasterFilePath));
			string path = System.IO.Path.GetDirectoryName (pszMasterFilePath) + @"\" + filename + ".expreset.xml";
			return path;
		}
	}

}
