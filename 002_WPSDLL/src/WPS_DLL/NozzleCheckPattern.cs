/*
 * Draws black-and-white nozzle check patterns into bitmaps and packs them into 1-bit rows for
 * output. GetPatternSize and GetPattern2Size compute the bitmap sizes. MakeImage creates a white
 * bitmap whose left strip, sized by MonospacedBitmapFont_9 for the nozzle-number text, is kept for
 * labels. It then draws either a ruler for every plane or, through DrawOnePlane, the staircase of
 * one plane. DrawNumber adds row numbers and dotted column guides. BitmapToArray turns the result
 * into padded byte rows, and OutNozzleCheckPattern forwards a buffer to WpsOutNozzleCheckPattern.
 */
using System.Collections.Generic;
using System.Drawing;

using static WPS_DLL.WpsDll;

namespace WPS_DLL
{
    /// <summary>
    /// 吐出確認パターン描画クラス
    /// </summary>
    /// <remarks> 吐出確認パターン用</remarks>
    public static class NozzleCheckPattern
    {
        /// <summary>
        /// Label area from the latest MakeImage call, including the extra heightR rows added there;
        /// it is shared static state.
        /// </summary>
        public static Size commentSpace;
        public static Size GetPatternSize(PassDivCond passDivCond, int ColorMode, int nozzleStep, int width)
        {
            Size comSize = MonospacedBitmapFont_9.GetDrawArea(passDivCond.totalNozzle.ToString().Length + 1, 1);
            // The label column is as wide as the digits of totalNozzle plus one, at extent 1. Each
            // colour gets nozzleStep columns of width pixels, doubled when twoMountCtrl is set.
            int w = comSize.Width+ nozzleStep * width * ColorMode * (passDivCond.twoMountCtrl ? 2 : 1);
            int h = passDivCond.totalNozzle + nozzleStep + comSize.Height;
            return new Size(w, h);
        }
        public static Size GetPattern2Size(PassDivCond passDivCond, int ColorMode, int nozzleStep, int width)
        {
            int extent = WpsDll.nozzleCheckStep / 11;
            Size comSize = MonospacedBitmapFont_9.GetDrawArea(passDivCond.totalNozzle.ToString().Length + 1, extent);
            int w = comSize.Width + nozzleStep * width * 2;
            // Integer division runs after the multiplication, so ColorMode 3 with a base height of
            // 101 gives 303 / 2 = 151.
            int h = (passDivCond.totalNozzle + nozzleStep + comSize.Height) * ColorMode / 2;    // Color剤/2
            return new Size(w, h);
        }
        public static Bitmap MakeImage(int numNozzle, int totalPlane, int drawPlane, int nozzleStep, int width)
        {
            // The font extent comes from integer division, so a nozzleStep below 11 gives 0.
            int extent = nozzleStep / 11;
            commentSpace = MonospacedBitmapFont_9.GetDrawArea(numNozzle.ToString().Length + 1, extent);

            int w = commentSpace.Width + (nozzleStep * width) * totalPlane;

            int h = numNozzle;

            int heightR = 10;
            commentSpace.Height += heightR;

            Bitmap bitmap = new Bitmap(w, h);

            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.FillRectangle(Brushes.White, new Rectangle(0, 0, bitmap.Width, bitmap.Height));
            }
            // A drawPlane of zero or less draws only the ruler. A positive drawPlane is 1-based
            // and becomes the 0-based plane passed to DrawOnePlane.
            if (drawPlane <= 0)
            {
                for (int i = 0; i < totalPlane; i++)
                {
                    for (int j = 0; j < 1; j++)
                    {
                        // Label "1" and its 50-pixel tick sit at the left edge of plane i. The
                        // tick ends one row above the bottom.
                        MonospacedBitmapFont_9.DrawNumber(commentSpace.Width + j * width * 5 + i * width * nozzleStep, h - commentSpace.Height - heightR, Color.Black, (j + 1).ToString(), ref bitmap, extent);
                        for (int k = 0; k < (heightR * 5); k++)
                            bitmap.SetPixel(commentSpace.Width + j * width * 5 + i * width * nozzleStep, h - (heightR * 5) - 1 + k, Color.Black);

                    }
                    // Ticks labelled 5, 10, … sit one stripe (width pixels) left of each 5-column
                    // boundary. For nozzleStep 20, j runs 1..3 and gives labels 5, 10 and 15.
                    for (int j = 1; j < nozzleStep / 5; j++)
                    {
                        MonospacedBitmapFont_9.DrawNumber(commentSpace.Width + j * width * 5 - width + i * width * nozzleStep, h - commentSpace.Height - heightR, Color.Black, (j * 5).ToString(), ref bitmap, extent);
                        for (int k = 0; k < (heightR * 5); k++)
                            bitmap.SetPixel(commentSpace.Width + j * width * 5 - width + i * width * nozzleStep, h - (heightR * 5) - 1 + k, Color.Black);

                    }
                }
            }
            else
            {
                DrawOnePlane(ref bitmap, commentSpace.Width, 0, numNozzle, totalPlane, drawPlane - 1, nozzleStep, width);
            }

            return bitmap;

        }

        /// <summary>
        /// Draws a staircase for each block of nozzleStep rows: row j of the block is black on
        /// columns j*width to j*width+width-1 within the plane's region. A negative offsetX is
        /// replaced by the label column width. Pixels past the bitmap edge are skipped.
        /// </summary>
        public static void DrawOnePlane(ref Bitmap bitmap, int offsetX, int offsetY, int numNozzle, int totalPlane, int drawPlane, int nozzleStep, int width)
        {
            int extent = nozzleStep / 11;
            if (offsetX < 0)
                offsetX = MonospacedBitmapFont_9.GetDrawArea(numNozzle.ToString().Length + 1, extent).Width;
            for (int i = 0; (i < numNozzle) && (i < bitmap.Height - offsetY); i += nozzleStep)
            {
                for (int j = 0; (j < nozzleStep) && ((i + j + offsetY) < bitmap.Height); j++)
                {
                    for (int k = 0; (k < width) && ((j * width + k + drawPlane * width * nozzleStep + offsetX) < bitmap.Width); k++)
                        bitmap.SetPixel((j * width + k + drawPlane * width * nozzleStep + offsetX), (i + j + offsetY), Color.Black);
                }
            }
        }
        public static void DrawNumber(ref Bitmap bitmap, int offsetX, int offsetY, int numNozzle, int nozzleStep, int width, int plane)
        {
            int extent = nozzleStep / 11;
            // Row numbers are written only once, for plane 0, every nozzleStep rows at offsetX.
            if (plane == 0)
            {
                for (int no = 0; no < numNozzle; no += nozzleStep)
                    MonospacedBitmapFont_9.DrawNumber(offsetX, no + offsetY, Color.Black, no.ToString(), ref bitmap, extent);
            }
            // Guide columns start from the label width for numNozzle, not from offsetX.
            int numStart = MonospacedBitmapFont_9.GetDrawArea(numNozzle.ToString().Length + 1, extent).Width;
            for (int i = 0; i <= WpsDll.nozzleCheckStep; i++)
            {
                int index = (numStart + i * width + plane * WpsDll.nozzleCheckStep * width);
                // The closing guide is moved one pixel left so it stays inside this plane's
                // nozzleCheckStep*width columns rather than on the next plane's first column.
                if (i == WpsDll.nozzleCheckStep) index--;
                if (index >= bitmap.Width) break;
                // Only even rows are set, which makes the guide dotted.
                for (int j = 0; j < numNozzle; j += 2)
                {
                    if ((j + offsetY) >= bitmap.Height)
                    {
                        break;
                    }
                    bitmap.SetPixel(index, j + offsetY, Color.Black);
                }
            }
        }

        #region pattern
        /// <summary>
        /// Packs each row into bits, most significant bit first, with 1 for exact opaque black and
        /// 0 for anything else. With isBlank true, every row stays zero. Bytes beyond ceil(width/8)
        /// are left zero.
        /// </summary>
        public static List<byte[]> BitmapToArray(Bitmap bitmap, bool isBlank = false)
        {
            List<byte[]> buff2 = new List<byte[]>();
            int lineDataLength = (bitmap.Width + 7) / 8;
            // The row length rounds up to a multiple of 8 bytes: width 100 gives 13 bytes, padded
            // to 16, while width 64 gives exactly 8.
            int w = lineDataLength + (8 - (lineDataLength % 8)) * ((lineDataLength % 8) is not 0 ? 1 : 0);

            for (int h = 0; h < bitmap.Height; h++)
            {
                byte[] data = new byte[w];

                if (isBlank is not true)
                {
                    for (int wx = 0; wx < bitmap.Width; wx += 8)
                    {
                        byte ix = 0;
                        for (int wi = 0; wi < 8 && wx < bitmap.Width; wi++)
                        {
                            if ((wx + wi) >= bitmap.Width)
                                break;
                            if (bitmap.GetPixel(wx + wi, h).ToArgb() == Color.Black.ToArgb())
                                ix |= (byte)(1 << (7 - wi));
                        }
                        data[wx / 8] = ix;
                    }
                }
                buff2.Add(data);
            }
            return buff2;
        }
        /// <summary>
        /// ビットマップパターン出力
        /// </summary>
        /// <param name="PMans">カスタムパターン</param>
        /// <param name="length">カスタムパターンのサイズ</param>
        /// <param name="outPipeName">出力パイプ名</param>
        public static int OutNozzleCheckPattern(System.IntPtr PMans, int length, System.IntPtr outPipeName)
        {
            // Returns the native call's result unchanged.
            return WpsOutNozzleCheckPattern(PMans, length, outPipeName);
        }
        #endregion
    }
}
