using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;

namespace briteza
{
    /// <summary>
    /// スタジオモードセーブファイル（＋拡張セーブファイル）か、そのPNGを一組だけ受け取り、
    /// 拡張プリセット情報を消去したものを出力する
    /// </summary>
    public class StudioExCleaner
    {
        /// ---------------------------------------------------------------------------------------------
        public enum ESourceFileType
        {
            /// <summary>
            /// These values index ppszSourceFilePath, which has three slots, so their order and
            /// count must match that array.
            /// </summary>
            Standard,
            Extra,
            PNG,
        }

        protected bool flgRemovePreset;
        protected string[] ppszSourceFilePath;
        protected string pszErrorMessage;

        protected string pszStudioXMLText;
        protected string pszStudioExXMLText;
        protected string pszTitle;
        protected byte[] pnPNGBuf;
        protected USAConvPNGFile hUSAConvPNG;

        /// ---------------------------------------------------------------------------------------------
        public StudioExCleaner(bool flgRemovePreset)
        {
            this.flgRemovePreset = flgRemovePreset;
            ppszSourceFilePath = new string[3];
            pszErrorMessage = null;
            pszStudioXMLText = string.Empty;
            pszStudioExXMLText = string.Empty;
        }

        /// ---------------------------------------------------------------------------------------------
        public static string GetStudioExFileHash(string path)
        {
            // セーブファイルと拡張セーブファイルは同じキーになる
            string str = Path.GetFullPath(path);
            // For "C:\d\Save.xml.extension.xml" the hashed string is "C:\d\Save.xml".
            int ndx = str.IndexOf(Program.StudioExExtraFileExtension);
            if (ndx > 0)
            {
                str = str.Substring(0, ndx);
            }
            byte[] hash = MD5.Create().ComputeHash(Encoding.GetEncoding("UTF-8").GetBytes(str));
            // The key is 32 uppercase hex digits: the 16-byte hash without dashes.
            return BitConverter.ToString(hash).Replace("-", "");
        }

        /// ---------------------------------------------------------------------------------------------
        public bool AttachFile(string path, ESourceFileType type)
        {
            // 同じ種別のファイルが既にあれば重複
            if (ppszSourceFilePath[(int)type] != null)
            {
                // The first path of each type is kept, and a later one is not stored.
                return true;
            }
            ppszSourceFilePath[(int)type] = path;
            return false;
        }

        /// ---------------------------------------------------------------------------------------------
        public void Cleanup()
        {
            // A cleaner holding a PNG path ignores the other slots and only extracts the XML text
            // from the PNG.
            string pszPNG = ppszSourceFilePath[(int)ESourceFileType.PNG];
            if (pszPNG != null)
            {
                hUSAConvPNG = new USAConvPNGFile();
                // A true result is treated as a read failure.
                if (hUSAConvPNG.ReadFromFile(pszPNG))
                {
                    pszErrorMessage = "対象PNGファイルの読み込みに失敗しました。";
                    return;
                }
                pszStudioXMLText = hUSAConvPNG.GetStudioXMLText();
                if (pszStudioXMLText.Length == 0)
                {
                    pszErrorMessage = "処理対象外のファイルです。";
                    return;
                }
                // 拡張プリセット情報は /p 指定時のみ残す
                if (!flgRemovePreset)
                {
                    pszStudioExXMLText = hUSAConvPNG.GetStudioExXMLText();
                }
                return;
            }

            pszStudioXMLText = File.ReadAllText(ppszSourceFilePath[(int)ESourceFileType.Standard]);
            // A missing Title gives an empty title. Line breaks and surrounding spaces are removed
            // before the title is used in a file name.
            pszTitle = GetSingleTagElementSubset("Title").Replace("\r", "").Replace("\n", "").Trim();
            string pszThumbnail = GetSingleTagElementSubset("Thumbnail");
            if (pszThumbnail.Length == 0)
            {
                pszErrorMessage = "処理対象外のファイルです。";
                return;
            }
            // The thumbnail must be valid Base64. Whitespace inside it is ignored; other bad input
            // makes FromBase64String throw.
            pnPNGBuf = Convert.FromBase64String(pszThumbnail);

            string pszExtra = ppszSourceFilePath[(int)ESourceFileType.Extra];
            // When presets are removed the extra file is never read, so no extension data is
            // embedded in the PNG.
            if (pszExtra != null && !flgRemovePreset)
            {
                pszStudioExXMLText = File.ReadAllText(pszExtra);
            }
        }

        /// ---------------------------------------------------------------------------------------------
        public void OutputFile(string pszOptionalOutputDirectory)
        {
            // An error from Cleanup skips all output; ShowResultMessage reports it afterwards.
            if (pszErrorMessage != null)
            {
                return;
            }
            Encoding hEnc = Encoding.GetEncoding("UTF-8");

            // PNG -> スタジオXML（＋拡張セーブファイル）
            if (hUSAConvPNG != null)
            {
                string pszOutputPath = hUSAConvPNG.GetStudioXMLOutputFilePath(pszOptionalOutputDirectory);
                string pszExOutputPath = pszOutputPath + Program.StudioExExtraFileExtension;
                bool flgWriteEx = (pszStudioExXMLText.Length > 0);
                // Both names are checked before anything is written, so a name collision leaves no
                // partial output.
                if (File.Exists(pszOutputPath) || (flgWriteEx && File.Exists(pszExOutputPath)))
                {
                    pszErrorMessage = "出力ファイルと同一名称のファイルがあるため処理を中止しました。";
                    return;
                }
                // WriteAllText with this encoding writes a UTF-8 byte order mark, while
                // WriteAllBytes of GetBytes writes none, so only the main XML file starts with
                // one.
                File.WriteAllText(pszOutputPath, pszStudioXMLText, hEnc);
                if (flgWriteEx)
                {
                    File.WriteAllBytes(pszExOutputPath, hEnc.GetBytes(pszStudioExXMLText));
                }
                return;
            }

            // スタジオXML -> PNG
            string pszMaster = ppszSourceFilePath[(int)ESourceFileType.Standard];
            string pszFileTitle = USAConvPNGFile.GetFileNameTitle(pszTitle);
            // With "SaveData_01_01.xml" and a file title of "Room", the name is
            // "SaveData_01_01_Room.xml.png".
            string pszOutputFileName = Path.GetFileNameWithoutExtension(pszMaster) + (pszFileTitle.Length > 0 ? "_" + pszFileTitle : string.Empty) + ".xml.png";
            string pszPNGOutputPath = Path.GetDirectoryName(pszMaster) + "\\" + pszOutputFileName;
            if (pszOptionalOutputDirectory != null)
            {
                pszPNGOutputPath = pszOptionalOutputDirectory + "\\" + pszOutputFileName;
            }
            if (File.Exists(pszPNGOutputPath))
            {
                pszErrorMessage = "出力ファイルと同一名称のファイルがあるため処理を中止しました。";
                return;
            }

            byte[] pnBuf = pnPNGBuf;
            if (GlobalDef.hWatermarkStudioXML.EnableWatermark)
            {
                pnBuf = GlobalDef.hWatermarkStudioXML.WriteWatermark(pnPNGBuf);
            }
            PNGFile hPNGFile = new PNGFile();
            hPNGFile.ReadFromBuf(pnBuf);
            // ReUnion keeps only IHDR, the merged IDAT and IEND, so text chunks already in the
            // thumbnail are dropped before the table is added.
            hPNGFile.ReUnion();

            USAConvTableChunk hTable = new USAConvTableChunk();
            USAConvDataChunk hMasterData = new USAConvDataChunk();
            hMasterData.CreateUSAConvDataChunk(USAConvDataChunk.pszInsidePNGSectionName_StudioXML, 1, USAConvDataChunk.TYPE_StudioXML, USAConvDataChunk.FLG_TextData | USAConvDataChunk.FLG_Compress, pszStudioXMLText);
            hTable.AppendDataChunk(hMasterData);
            if (pszStudioExXMLText.Length > 0)
            {
                USAConvDataChunk hExtensionData = new USAConvDataChunk();
                hExtensionData.CreateUSAConvDataChunk(USAConvDataChunk.pszInsidePNGSectionName_StudioExXML, 2, USAConvDataChunk.TYPE_StudioExXML, USAConvDataChunk.FLG_TextData | USAConvDataChunk.FLG_Compress, pszStudioExXMLText);
                hTable.AppendDataChunk(hExtensionData);
            }
            hTable.CreateUSAConvTable("usaconv2", GlobalDef.hWatermarkStudioXML.EnableWatermark);
            // AppendChunks inserts before the last chunk. After ReUnion that chunk is IEND when
            // the thumbnail ends with one.
            hPNGFile.AppendChunks(hTable.GetChunks());
            hPNGFile.WritePNGFile(pszPNGOutputPath);
        }

        /// ---------------------------------------------------------------------------------------------
        public void ShowResultMessage()
        {
            string pszPNG = ppszSourceFilePath[(int)ESourceFileType.PNG];
            if (pszPNG != null)
            {
                Console.WriteLine("[PNG -> x]: {0}    {1}", Path.GetFileName(pszPNG), Path.GetDirectoryName(pszPNG));
            }
            else
            {
                string pszMaster = ppszSourceFilePath[(int)ESourceFileType.Standard];
                Console.WriteLine("[StudioModeXML -> PNG]: {0}                  {1}", Path.GetFileName(pszMaster), Path.GetDirectoryName(pszMaster));
                string pszExtra = ppszSourceFilePath[(int)ESourceFileType.Extra];
                if (pszExtra != null)
                {
                    Console.WriteLine("                        {0}    {1}", Path.GetFileName(pszExtra), Path.GetDirectoryName(pszExtra));
                }
            }

            if (pszErrorMessage != null)
            {
                ErrorMessage.ShowErrorMessage(pszErrorMessage);
            }
            else
            {
                ErrorMessage.ShowCMPL();
            }
            Console.WriteLine();
        }

        /// ---------------------------------------------------------------------------------------------
        protected string GetSingleTagElementSubset(string tagname)
        {
            // "<tag>content</tag>" の content を取り出す
            string s_tag = "<" + tagname + ">";
            string e_tag = "</" + tagname + ">";
            // Only the first opening tag and the first closing tag are used. The content is
            // returned raw, without trimming or entity decoding.
            int s_index = pszStudioXMLText.IndexOf(s_tag);
            int e_index = pszStudioXMLText.IndexOf(e_tag);
            if (s_index < 0 || e_index < 0)
            {
                return string.Empty;
            }
            s_index += s_tag.Length;
            return pszStudioXMLText.Substring(s_index, e_index - s_index);
        }
    }
}
