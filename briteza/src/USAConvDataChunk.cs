/*
 * Builds and reads a private PNG chunk that carries one compressed file payload after a 16-byte
 * prefix of index, type and two flag words. Writers call one of the CreateUSAConvDataChunk
 * overloads, which compress the payload, fill the base fields and set the CRC. The chunk's name,
 * source size and type letter then feed the table line that USAConvTableChunk writes. Readers copy
 * a generic chunk in and call CheckMetaData with the matching table field, which loads the prefix
 * and the expected size. Only after that do WriteFile and GetStudioXMLText work as intended, and
 * GetOutputFilePath picks its path by the loaded type.
 */
using System;
using System.IO;
using System.Text;

namespace briteza
{
    /// ---------------------------------------------------------------------------------------------
    public class USAConvDataChunk : PNGChunk
    {
        /// <summary>
        /// Type IDs stored in the prefix. StudioXML, Preset and ExtPreset have an output path and a
        /// WriteFile branch; StudioExXML has only a section name.
        /// </summary>
        public const int TYPE_UNKNOWN = 0x0;
        public const int TYPE_StudioXML = 0x1;
        public const int TYPE_Preset = 0x2;
        public const int TYPE_ExtPreset = 0x3;
        public const int TYPE_MultipleMaidsData = 0x4;
        public const int TYPE_MultipleMaidsImage = 0x5;
        public const int TYPE_MultipleMaidsFace = 0x6;
        public const int TYPE_StudioExXML = 0x7;

        public enum EUSAConvDataType : int
        {
            StudioXML = TYPE_StudioXML,
            StudioXML_ExPresetData = TYPE_StudioExXML,
        }

        /// <summary>
        /// Bits of flgPrimary. The byte overload always adds FLG_Compress and the text overload
        /// adds FLG_TextData. FLG_Separate appears only if the caller's flg carries it.
        /// </summary>
        public const uint FLG_TextData = 0x80000000;
        public const uint FLG_Compress = 0x40000000;
        public const uint FLG_Separate = 0x00000001;

        /// <summary>
        /// Names matched against the first field of a table entry in CheckMetaData.
        /// </summary>
        public static readonly string pszInsidePNGSectionName_StudioXML = "StudioXML";
        public static readonly string pszInsidePNGSectionName_StudioExXML = "StudioExXML";
        public static readonly string pszInsidePNGSectionName_Preset = "Preset";
        public static readonly string pszInsidePNGSectionName_ExtPreset = "ExtPreset";

        /// <summary>
        /// Once the text overload has run, flgIsTextSourceChunk stays true and keeps the byte
        /// overload from overwriting nSourceDataSize.
        /// </summary>
        protected bool flgIsTextSourceChunk;
        protected uint nSourceDataSize;
        protected string pszDataName;
        protected int nDataIndex;
        protected int nDataType;
        protected uint flgPrimary;
        protected uint flgSecondary;
        /// <summary>
        /// Set only by CheckMetaData, from the table field. WriteFile and GetStudioXMLText compare
        /// the decompressed length with it, and it is 0 before CheckMetaData runs.
        /// </summary>
        protected uint nExpectRawDataSize;
        /// <summary>
        /// The compressed payload without the 16-byte prefix. A chunk copied from another gets it
        /// only through AttachUSAConvDataChunkMetaData.
        /// </summary>
        protected byte[] pnElementDataBuf;

        /// ---------------------------------------------------------------------------------------------
        public string DataName
        {
            get { return pszDataName; }
            private set { }
        }
        /// ---------------------------------------------------------------------------------------------
        public uint SourceDataSize
        {
            get { return nSourceDataSize; }
            private set { }
        }
        /// ---------------------------------------------------------------------------------------------
        public string DataTypeFlg
        {
            get { return GetDataTypeFlg(); }
            private set { }
        }
        /// ---------------------------------------------------------------------------------------------
        public USAConvDataChunk() { 
            hEnc = Encoding.GetEncoding("UTF-8");
            flgIsTextSourceChunk = false;
            nSourceDataSize = 0;
        }
        /// ---------------------------------------------------------------------------------------------
        public USAConvDataChunk(PNGChunk hRHS)
        {
            // Unlike the default constructor, this leaves flgIsTextSourceChunk and nSourceDataSize
            // at their default values. The prefix fields stay unset until CheckMetaData calls
            // AttachUSAConvDataChunkMetaData.
            var buf = hRHS.GetBinary();
            ReadFromBinary(buf, 0);
        }
        /// ---------------------------------------------------------------------------------------------
        public void CreateUSAConvDataChunk(string name, int index, int type, uint flg, string data)
        {
            // Example: "あい" is 2 characters but 6 UTF-8 bytes, so SourceDataSize becomes 2. The
            // table line then carries S2, and WriteFile compares that with the length of the
            // decompressed string.
            byte[] src = hEnc.GetBytes(data);
            flgIsTextSourceChunk = true;
            nSourceDataSize = (uint)data.Length;        //StringのBytes数ではなく生の文字列長を格納。
            // The overload below assigns flgPrimary from flg, so the text flag goes in with it.
            flgPrimary |= USAConvDataChunk.FLG_TextData;
            this.CreateUSAConvDataChunk(name, index, type, flg | USAConvDataChunk.FLG_TextData, src);
        }
        /// <summary>
        /// Example: flg 0 passed from the text overload arrives as 0x80000000 and is stored as
        /// 0xC0000000 once FLG_Compress is added.
        /// </summary>
        public void CreateUSAConvDataChunk(string name, int index, int type, uint flg, byte[] data)
        {
            if (!flgIsTextSourceChunk)
            {
                nSourceDataSize = (uint)data.Length;
            }
            pszDataName = name;
            nDataIndex = index;
            nDataType = type;
            flgPrimary = flg | FLG_Compress;
            flgSecondary = 0;

            // The length is known only after compression: nLength is the compressed size plus the
            // 16-byte prefix.
            pnElementDataBuf = ZLibCompresser.CompressBinary(data);
            pnHeader = hEnc.GetBytes(PNGFile.PNGChunkHeader_PriUSAConvData);

            nLength = (uint)(pnElementDataBuf.Length + 16);

            pnData = new byte[nLength];
            int offset = 0;
            byte[] target = null;
            // The four prefix values use BitConverter's host byte order, not the reversed order
            // used for the chunk length. AttachUSAConvDataChunkMetaData reads them back the same
            // way at offsets 0, 4, 8 and 12.
            target = BitConverter.GetBytes(nDataIndex);
            Buffer.BlockCopy(target, 0, pnData, offset, target.Length);
            offset += target.Length;
            target = BitConverter.GetBytes(nDataType);
            Buffer.BlockCopy(target, 0, pnData, offset, target.Length);
            offset += target.Length;
            target = BitConverter.GetBytes(flgPrimary);
            Buffer.BlockCopy(target, 0, pnData, offset, target.Length);
            offset += target.Length;
            target = BitConverter.GetBytes(flgSecondary);
            Buffer.BlockCopy(target, 0, pnData, offset, target.Length);
            offset += target.Length;
            Buffer.BlockCopy(pnElementDataBuf, 0, pnData, offset, pnElementDataBuf.Length);
            SetCRC32();
        }

        /// ---------------------------------------------------------------------------------------------
        protected string GetDataTypeFlg()
        {
            // The letter goes into the table line and must match the one CheckMetaData finds
            // there. Preset gives B, unknown or unlisted types give N, and every other listed type
            // gives T.
            string str = string.Empty;
            switch (nDataType)
            {
                case TYPE_StudioXML:
                case TYPE_StudioExXML:
                    str = "T";
                    break;
                case TYPE_Preset:
                    str = "B";
                    break;
                case TYPE_ExtPreset:
                    str = "T";
                    break;
                case TYPE_MultipleMaidsData:
                    str = "T";
                    break;
                case TYPE_MultipleMaidsImage:
                    str = "T";
                    break;
                case TYPE_MultipleMaidsFace:
                    str = "T";
                    break;
                case TYPE_UNKNOWN: default:
                    str = "N";
                    break;
            }
            return str;
        }

        /// ---------------------------------------------------------------------------------------------
        public bool CheckUSAConvDataChunkTypeID(int id)
        {
            return nDataType == id;
        }

        /// ---------------------------------------------------------------------------------------------
        public string GetText()
        {
            // Decompresses without the length check that GetStudioXMLText applies.
            string input = ZLibCompresser.DecompressText(pnElementDataBuf);
            return input;
        }
        /// ---------------------------------------------------------------------------------------------
        protected void AttachUSAConvDataChunkMetaData()
        {
            // Requires pnData of at least 16 bytes. Everything after the prefix becomes
            // pnElementDataBuf.
            int offset = 0;
            nDataIndex = BitConverter.ToInt32(pnData, offset);
            offset += 4;
            nDataType = BitConverter.ToInt32(pnData, offset);
            offset += 4;
            flgPrimary = BitConverter.ToUInt32(pnData, offset);
            offset += 4;
            flgSecondary = BitConverter.ToUInt32(pnData, offset);
            offset += 4;
            pnElementDataBuf = new byte[pnData.Length - 16];
            Buffer.BlockCopy(pnData, offset, pnElementDataBuf, 0, pnElementDataBuf.Length);
        }

        /// ---------------------------------------------------------------------------------------------
        public bool CheckMetaData(string pszFieldLine)
        {
            // Expects a field in the form USAConvTableChunk writes after each slash, such as
            // "StudioXML:S1234:T", and returns false only when the field matches this chunk. For
            // that example the expected type is 1, nExpectRawDataSize becomes 1234, and the letter
            // T is compared with DataTypeFlg.
            string[] hStrs = pszFieldLine.Split(':');
            if (hStrs.Length < 3) return true;          //三分割出来ないケースは不正データ＞検知完了

            int elementTypeID = 0;
            // Unknown section names leave the expected type at 0, so their chunks fail the type
            // check below.
            if (hStrs[0] == pszInsidePNGSectionName_StudioXML)
            {
                elementTypeID = USAConvDataChunk.TYPE_StudioXML;
            }
            else if (hStrs[0] == pszInsidePNGSectionName_StudioExXML)
            {
                elementTypeID = USAConvDataChunk.TYPE_StudioExXML;
            }
            else if (hStrs[0] == pszInsidePNGSectionName_Preset)
            {
                elementTypeID = USAConvDataChunk.TYPE_Preset;
            }
            else if (hStrs[0] == pszInsidePNGSectionName_ExtPreset)
            {
                elementTypeID = USAConvDataChunk.TYPE_ExtPreset;
            }
            // 以下で属性チェックを行います
            if (hStrs[1].IndexOf("S") != 0) return true;    //属性1番目はオリジナルデータサイズを示す部分なので、頭文字「S」は必須
            // Every S is removed, not only the leading one. Text that is not a number makes ToUInt
            // print a message and return 0.
            nExpectRawDataSize = InlineParser.ToUInt(hStrs[1].Replace("S", ""));
            string hCheck = hStrs[2].Substring(0, 1);
            // The prefix must be loaded before the type comparison below. It is loaded, and
            // nExpectRawDataSize is set, even when a later check fails.
            AttachUSAConvDataChunkMetaData();
            if (nDataType != elementTypeID) return true;
            if (hCheck != DataTypeFlg) return true;
            return false;
        }

        /// ---------------------------------------------------------------------------------------------
        public bool WriteFile(string pszWriteFilePath)
        {
            // Returns true without writing when the decompressed size differs from
            // nExpectRawDataSize. Other types write nothing and return false.
            switch (nDataType)
            {
                case TYPE_StudioXML:
                    {
                        // For StudioXML the size is counted in characters, which matches the
                        // character count stored by the text overload. The file is written with
                        // hEnc.
                        string o = ZLibCompresser.DecompressText(pnElementDataBuf);
                        if (o.Length != nExpectRawDataSize) return true;
                        File.WriteAllText(pszWriteFilePath, o, hEnc);
                    }
                    break;
                case TYPE_Preset:
                    {
                        // Preset is compared by byte count and written as raw bytes.
                        byte[] o = ZLibCompresser.DecompressBinary(pnElementDataBuf);
                        if (o.Length != nExpectRawDataSize) return true;
                        File.WriteAllBytes(pszWriteFilePath, o);
                    }
                    break;
                case TYPE_ExtPreset:
                    {
                        byte[] hOrg = ZLibCompresser.DecompressBinary(pnElementDataBuf);
                        string o = hEnc.GetString(hOrg);
                        if (o.Length != nExpectRawDataSize) return true;
                        // ExtPreset is decoded, compared by character count, and written as UTF-8
                        // without a byte order mark.
                        var enc = new UTF8Encoding(false);
                        File.WriteAllText(pszWriteFilePath, o, enc);
                    }
                    break;
            }
            return false;
        }

        /// ---------------------------------------------------------------------------------------------
        public string GetOutputFilePath(string pszMasterFilePath, string pszOptionalOutputDirectory){
            // Returns an empty string for types without a naming rule. When
            // pszOptionalOutputDirectory is given, only the file name is kept and joined to that
            // directory with a backslash. For example, "D:\out" and "C:\img\a.png" for a Preset
            // chunk give "D:\out\a.preset".
            string str = string.Empty;
            switch (nDataType)
            {
                case TYPE_StudioXML:
                    str = GetOutputStudioXMLFilePath(pszMasterFilePath); break;
                case TYPE_Preset:
                    str = GetOutputPresetFilePath(pszMasterFilePath); break;
                case TYPE_ExtPreset:
                    str = GetOutputExtPresetFilePath(pszMasterFilePath); break;
            }
            if (str == string.Empty) return string.Empty;
            if(pszOptionalOutputDirectory != null){
                str = pszOptionalOutputDirectory + "\\" + Path.GetFileName(str);
            }
            return str;
        }
        /// ---------------------------------------------------------------------------------------------
        protected string GetOutputStudioXMLFilePath(string pszMasterPNGFilePath){
            int fieldCount = 3;       
            string str = pszMasterPNGFilePath;
            var flg = true;
            // Strips extensions until no dot remains, so "C:\img\x_01_02.tar.png" becomes
            // "x_01_02".
            while (flg)
            {
                str = Path.GetFileNameWithoutExtension(str);
                int index = str.IndexOf(".");
                if (index < 0) flg = false;
            }

            // Only fields 1 and 2 are used. "x_01_02" gives SaveData_01_02.xml next to the source
            // file, and a one-field name "x" is padded to SaveData_XX_XX.xml.
            string[] hFields = str.Split('_');
            string[] hReadFields;
            if (hFields.Length < fieldCount)
            {
                hReadFields = hFields;
                hFields = new string[fieldCount];
                int i;
                for (i = 0; i < hReadFields.Length; i++)
                {
                    hFields[i] = hReadFields[i];
                }
                for (; i < hFields.Length; i++)
                {
                    hFields[i] = "XX";
                }
            }

            str = string.Format("SaveData_{0}_{1}.xml", hFields[1], hFields[2]);
            str = Path.GetDirectoryName(pszMasterPNGFilePath) + "\\" + str;
            return str;
        }
        /// ---------------------------------------------------------------------------------------------
        protected string GetOutputPresetFilePath(string pszMasterPNGFilePath){
            // Cuts the file name at its first dot, so "a.b.png" gives "a.preset" in the same
            // directory.
            string str = Path.GetFileName(pszMasterPNGFilePath);
            int index = str.IndexOf(".");
            str = str.Substring(0, index);
            str = Path.GetDirectoryName(pszMasterPNGFilePath) + "\\" + str + ".preset";
            return str;
        }
        /// ---------------------------------------------------------------------------------------------
        protected string GetOutputExtPresetFilePath(string pszMasterFilePath){
            // Builds on the preset name, so "a.png" gives "a.preset.expreset.xml".
            string preset = Path.GetFileName(GetOutputPresetFilePath(pszMasterFilePath));
            string ret = Path.GetDirectoryName(pszMasterFilePath) + "\\" + preset + ".expreset.xml";
            return ret;
        }

        /// ---------------------------------------------------------------------------------------------
        public string GetStudioXMLText(){
			string input = ZLibCompresser.DecompressText(pnElementDataBuf);
			// A length that differs from nExpectRawDataSize, which is 0 until CheckMetaData runs,
			// gives an empty string.
			if (input.Length != nExpectRawDataSize) {
				input = string.Empty;
			}
			return input;
        }
    }
}
