/*
 * Loads watermark images from a directory and stamps them onto a PNG image. The constructor maps
 * each matching file to one of nine slots in a 3 by 3 grid by letters in its name, and keeps a
 * bitmap and an enable flag for each slot. WriteWatermark decodes the master PNG, draws each
 * enabled slot's image at its corner, edge or center position, and re-encodes the result as PNG.
 * EnableWatermark reports whether any slot was filled.
 */
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;

namespace briteza
{
    /// ---------------------------------------------------------------------------------------------
    public class WatermarkControl
    {
        /// ---------------------------------------------------------------------------------------------
        protected enum EWatermarkHolPos
        {
            Left,
            Center,
            Right,
        }
        protected enum EWatermarkVerPos
        {
            Top,
            Middle,
            Bottom,
        }
        /// <summary>
        /// One slot per grid cell, indexed by IndexConverter.
        /// </summary>
        protected const int nWatermarkPositionCount = 9;

        /// <summary>
        /// Matches files such as zd_wms_CB.png. The position letters come from the third
        /// underscore-separated field of the name.
        /// </summary>
        protected readonly string pszWatermarkSearchFilter_StudioXML = "zd_wms_" + "*.png";
        protected bool flgEnableWatermark;
        protected EWatermarkHolPos flgWatermarkHolPos;
        protected EWatermarkVerPos flgWatermarkVerPos;
        protected bool[] pflgEnableWatermark;
        /// <summary>
        /// Bitmaps loaded with Image.FromFile keep their files open for as long as the Bitmap
        /// lives.
        /// </summary>
        protected Bitmap[] phBMPWatermark;

        /// ---------------------------------------------------------------------------------------------
        public bool EnableWatermark
        {
            get { return flgEnableWatermark; }
            private set { }
        }

        /// -----------------------------------------------------------------------------------------
        protected WatermarkControl() { }
        /// -----------------------------------------------------------------------------------------
        public WatermarkControl(string target)
        {
            flgEnableWatermark = false;
            pflgEnableWatermark = new bool[nWatermarkPositionCount];
            phBMPWatermark = new Bitmap[nWatermarkPositionCount];

            var fileList = Directory.GetFiles(target, pszWatermarkSearchFilter_StudioXML);
            foreach (var file in fileList)
            {
                var wmname = Path.GetFileNameWithoutExtension(file);
                var splitStr = wmname.Split('_');
                // Positions are reset to left and top for each file, so one file's letters never
                // carry over to the next.
                flgWatermarkHolPos = EWatermarkHolPos.Left;
                flgWatermarkVerPos = EWatermarkVerPos.Top;
                if (splitStr.Length > 2)
                {
                    var posStr = splitStr[2];
                    // The letters are checked in a fixed order, so R wins over C and B wins over
                    // M. "RC" means right, "BM" means bottom, and an empty field means left-top;
                    // other letters are ignored.
                    var index = posStr.IndexOf("C");
                    if (index >= 0) flgWatermarkHolPos = EWatermarkHolPos.Center;
                    index = posStr.IndexOf("R");
                    if (index >= 0) flgWatermarkHolPos = EWatermarkHolPos.Right;
                    index = posStr.IndexOf("M");
                    if (index >= 0) flgWatermarkVerPos = EWatermarkVerPos.Middle;
                    index = posStr.IndexOf("B");
                    if (index >= 0) flgWatermarkVerPos = EWatermarkVerPos.Bottom;

                    // A later file for the same slot replaces the earlier file's bitmap.
                    // Center-bottom, for example, is slot 1 + 6 = 7.
                    int i = IndexConverter(flgWatermarkHolPos, flgWatermarkVerPos);
                    pflgEnableWatermark[i] = true;
                    flgEnableWatermark = true;
                    phBMPWatermark[i] = (Bitmap)Image.FromFile(file);
                }
            }
        }

        /// -----------------------------------------------------------------------------------------
        protected int IndexConverter(EWatermarkHolPos hol, EWatermarkVerPos ver)
        {
            // Row-major index: the column (0 to 2) plus 3 per row, so Left-Top is 0 and
            // Right-Bottom is 8.
            int ret = 0;
            switch (hol)
            {
                case EWatermarkHolPos.Right:
                    ret = 2; break;
                case EWatermarkHolPos.Center:
                    ret = 1; break;
                case EWatermarkHolPos.Left:
                default:
                    ret = 0; break;
            }
            switch (ver)
            {
                case EWatermarkVerPos.Bottom:
                    ret += 6; break;
                case EWatermarkVerPos.Middle:
                    ret += 3; break;
                case EWatermarkVerPos.Top:
                default:
                    ret += 0; break;
            }
            return ret;
        }
        /// -----------------------------------------------------------------------------------------
        public byte[] WriteWatermark(byte[] pnMasterPNGBuf)
        {
            int i;
            // Returns a new PNG byte array; the input array is only read.
            var ms = new MemoryStream(pnMasterPNGBuf);
            var bmp = (Bitmap)Image.FromStream(ms);
            var grp = Graphics.FromImage(bmp);

            var hListPosX = new int[pflgEnableWatermark.Length];
            var hListPosY = new int[pflgEnableWatermark.Length];
            for (i = 0; i < pflgEnableWatermark.Length; i++)
            {
                if (pflgEnableWatermark[i])
                {
                    // The column and row come back out of the slot index, the reverse of
                    // IndexConverter.
                    var col = i % 3;
                    var row = i / 3;
                    switch (col)
                    {
                        case 0: hListPosX[i] = 0; break;
                        // Center and right or bottom offsets clamp at 0. For an 800-pixel-wide
                        // image and a 200-pixel watermark, center gives 300 and right gives 600,
                        // while a 900-pixel watermark gives 0 for both.
                        case 1: hListPosX[i] = Math.Max(0, (bmp.Width - phBMPWatermark[i].Width)) / 2; break;
                        case 2: default: hListPosX[i] = (Math.Max(0, (bmp.Width - phBMPWatermark[i].Width))); break;
                    }
                    switch (row)
                    {
                        case 0: hListPosY[i] = 0; break;
                        case 1: hListPosY[i] = Math.Max(0, (bmp.Height - phBMPWatermark[i].Height)) / 2; break;
                        case 2: default: hListPosY[i] = (Math.Max(0, (bmp.Height - phBMPWatermark[i].Height))); break;
                    }
                }
            }
            for (i = 0; i < pflgEnableWatermark.Length; i++)
            {
                if (pflgEnableWatermark[i])
                {
                    // Matching the watermark's resolution to the target's DPI makes
                    // DrawImageUnscaled draw it at its pixel size, not scaled by a difference in
                    // DPI.
                    phBMPWatermark[i].SetResolution(grp.DpiX, grp.DpiY);
                    grp.DrawImageUnscaled(phBMPWatermark[i], hListPosX[i], hListPosY[i]);
                }
            }
            grp.Dispose();
            var mw = new MemoryStream();
            bmp.Save(mw, ImageFormat.Png);
            bmp.Dispose();
            // The source stream is disposed only after the bitmap, because a Bitmap created from a
            // stream needs that stream for its whole lifetime.
            ms.Dispose();
            var outputBuffer = mw.ToArray();
            return outputBuffer;
        }
    }
}
