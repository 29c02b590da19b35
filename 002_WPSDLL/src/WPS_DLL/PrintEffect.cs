using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace WPS_DLL
{
    /// <summary>
    /// Effect mask of one effect file: maskData[nozzle] is ANDed, repeated along the row, with that nozzle's data in a pass
    /// </summary>
    /// <remarks>
    /// The file is text, a line per nozzle of 0/1 per pixel; its lines repeat over all nozzles.
    /// offsetCr shifts the pattern along the row by pixels, offsetPF across nozzles; NG nozzles get an all-zero mask.
    /// </remarks>
    public class PrintEffect
    {
        private static readonly int[] maskLengths = { 1, 2, 4, 8, 16 };
        public byte[][] maskData;

        public PrintEffect(string fileName, int offsetCr, int offsetPF, int totalNozzle, int bitPerPix, ICollection<int> ngNozzles)
        {
            var lines = File.ReadAllLines(fileName).Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();
            int width = lines[0].Length;
            if (lines.Any(l => l.Length != width || l.Any(c => c != '0' && c != '1')))
                throw new InvalidDataException(fileName + ": lines of 0 and 1 of one length expected");
            // the pattern repeats along the row until it fills a mask length that ByteArrayAnd2 can repeat
            int maskBytes = maskLengths.FirstOrDefault(n => n * 8 % (width * bitPerPix) == 0);
            if (maskBytes == 0)
                throw new InvalidDataException(fileName + ": pattern width does not fit a mask of 1, 2, 4, 8 or 16 bytes");

            maskData = new byte[totalNozzle][];
            for (int nozzle = 0; nozzle < totalNozzle; nozzle++)
            {
                maskData[nozzle] = new byte[maskBytes];
                if (ngNozzles.Contains(nozzle))
                    continue;
                var line = lines[Modulo(nozzle - offsetPF, lines.Length)];
                for (int bit = 0; bit < maskBytes * 8; bit++)
                {
                    if (line[Modulo(bit / bitPerPix - offsetCr, width)] == '1')
                        maskData[nozzle][bit / 8] |= (byte)(0x80 >> (bit % 8));
                }
            }
        }

        private static int Modulo(int value, int divisor)
        {
            return ((value % divisor) + divisor) % divisor;
        }
    }
}
