using System.Drawing;

namespace WPS_DLL
{
    /// <summary>
    /// Fixed-width bitmap font of the digits 0-9, 9 pixels high in cells of 6 x 9 pixels
    /// </summary>
    public static class MonospacedBitmapFont_9
    {
        private const int cellWidth = 6;
        private const int cellHeight = 9;
        // a row of 5 pixels a byte, most significant of the 5 bits leftmost
        private static readonly byte[,] glyphs =
        {
            { 0x0E, 0x11, 0x11, 0x13, 0x15, 0x19, 0x11, 0x11, 0x0E },
            { 0x04, 0x0C, 0x14, 0x04, 0x04, 0x04, 0x04, 0x04, 0x1F },
            { 0x0E, 0x11, 0x01, 0x01, 0x02, 0x04, 0x08, 0x10, 0x1F },
            { 0x0E, 0x11, 0x01, 0x01, 0x06, 0x01, 0x01, 0x11, 0x0E },
            { 0x02, 0x06, 0x0A, 0x12, 0x12, 0x1F, 0x02, 0x02, 0x02 },
            { 0x1F, 0x10, 0x10, 0x1E, 0x01, 0x01, 0x01, 0x11, 0x0E },
            { 0x0E, 0x10, 0x10, 0x1E, 0x11, 0x11, 0x11, 0x11, 0x0E },
            { 0x1F, 0x01, 0x01, 0x02, 0x02, 0x04, 0x04, 0x04, 0x04 },
            { 0x0E, 0x11, 0x11, 0x11, 0x0E, 0x11, 0x11, 0x11, 0x0E },
            { 0x0E, 0x11, 0x11, 0x11, 0x0F, 0x01, 0x01, 0x01, 0x0E },
        };

        /// <summary>
        /// Size of chars cells, each font pixel drawn as an extent x extent block
        /// </summary>
        public static Size GetDrawArea(int chars, int extent)
        {
            return new Size(chars * cellWidth * extent, cellHeight * extent);
        }

        /// <summary>
        /// Draws the digits of text from (x, y), leaving out pixels outside the bitmap
        /// </summary>
        public static void DrawNumber(int x, int y, Color color, string text, ref Bitmap bitmap, int extent)
        {
            for (int c = 0; c < text.Length; c++)
            {
                if (text[c] < '0' || text[c] > '9')
                    continue;
                for (int row = 0; row < cellHeight * extent; row++)
                {
                    for (int col = 0; col < (cellWidth - 1) * extent; col++)
                    {
                        int px = x + c * cellWidth * extent + col, py = y + row;
                        if ((glyphs[text[c] - '0', row / extent] & (0x10 >> (col / extent))) != 0
                            && px >= 0 && py >= 0 && px < bitmap.Width && py < bitmap.Height)
                            bitmap.SetPixel(px, py, color);
                    }
                }
            }
        }
    }
}
