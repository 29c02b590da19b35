using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Text.RegularExpressions;

namespace WPS_DLL
{
    /// <summary>
    /// Job settings read from the job header: BEL, the PM commands up to *FF; (or *FF0;), then the raster commands
    /// </summary>
    public class JobParameter
    {
        public string pmCommands;
        public string printQuality;
        public string modelID;
        public int efParam;
        public int dotSize;
        public int? bitPerPix;
        public int? dotFamily;
        public int direction;
        public Size orgFileImageSize;
        public int? colorMode;
        public int? outColorMode;
        public int compressMode;
        public List<int> planeSelection = new List<int>();

        public JobParameter(byte[] header)
        {
            var text = Encoding.ASCII.GetString(header);
            int top = text.IndexOf('\x07') + 1;
            var end = Regex.Match(text.Substring(top), @"\*FF0?;");
            if (end.Success)
                pmCommands = text.Substring(top, end.Index + end.Length);
            var pm = pmCommands ?? text;
            printQuality = PmValue(pm, "*PQ") ?? "";
            modelID = PmValue(pm, "*ID") ?? "";
            int.TryParse(PmValue(pm, "*EF"), out efParam);
            var ip = (PmValue(pm, "*IP") ?? "").Split(',');
            dotSize = ip.Length > 1 && int.TryParse(ip[1], out int size) ? size : 1;
            bitPerPix = dotSize;
            dotFamily = int.TryParse(PmValue(pm, "*WF"), out int family) ? family : null;
            int.TryParse(PmValue(pm, "*DN"), out direction);

            colorMode = RasterValue(text, @"\x1b\*r-(\d+)U") ?? 1;
            outColorMode = colorMode;
            compressMode = RasterValue(text, @"\x1b\*b(\d+)M") ?? 0;
            orgFileImageSize = new Size((RasterValue(text, @"\x1b\*r(\d+)S") ?? 0) / bitPerPix.Value,
                                        RasterValue(text, @"\x1b\*r(\d+)T") ?? 0);
        }

        /// <summary>
        /// The value of a PM command (the text after it up to ';'), null when it is absent
        /// </summary>
        private static string PmValue(string pm, string command)
        {
            var pick = WpsDll.PickPmCommand(pm, command);
            return pick == "" ? null : pick.Substring(command.Length, pick.Length - command.Length - 1);
        }

        private static int? RasterValue(string text, string pattern)
        {
            var match = Regex.Match(text, pattern);
            return match.Success ? int.Parse(match.Groups[1].Value) : null;
        }
    }
}
