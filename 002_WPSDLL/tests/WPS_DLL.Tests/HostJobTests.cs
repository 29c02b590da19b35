using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// WpsDll keeps static state: its jobs run one at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WPS_DLL.Tests
{
    /// <summary>
    /// The jobs run through the example host, which joins WpsDll's calls as a print host does
    /// </summary>
    public class HostJobTests
    {
        const string PmAnswer = "*CM8;*HS64,600;@PG10000;";
        static readonly string Settings = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../settings"));
        static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        static (int code, string output) Host(params string[] args)
        {
            var console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                return (WpsHost.Program.Main(args), output.ToString());
            }
            finally
            {
                Console.SetOut(console);
            }
        }

        static string TempFile(string name = "out.prn")
        {
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, name);
        }

        // print data with 1 bit a pixel: its rows from 20 on PackBits-compressed
        static string PrintData(int width, int height, int planes, Func<int, int, int, bool> pixel)
        {
            var data = new List<byte>();
            void Add(string text) => data.AddRange(Latin1.GetBytes(text));
            Add("\x07" + "TESTJOB1*IDSAMPLE;*PQ2;*IP1,1;*FF;\x1b%B0P\x1b*r" + width + "S\x1b*r" + height + "T\x1b*r-" + planes + "U\x1b*b0M\x1b*r1A");
            for (int y = 0; y < height; y++)
            {
                if (y == 20)
                    Add("\x1b*b2M");
                for (int p = 0; p < planes; p++)
                {
                    var row = new byte[width / 8];
                    for (int x = 0; x < width; x++)
                        if (pixel(p, y, x))
                            row[x / 8] |= (byte)(0x80 >> (x % 8));
                    if (y >= 20)
                    {
                        var packed = new byte[row.Length * 2];
                        row = packed.Take(PackBits.packbits(row, packed, row.Length)).ToArray();
                    }
                    Add("\x1b*b" + row.Length + (p == planes - 1 ? "W" : "V"));
                    data.AddRange(row);
                }
            }
            Add("\x1b*rC\x1b" + "E");
            var file = TempFile("in.prn");
            File.WriteAllBytes(file, data.ToArray());
            return file;
        }

        // the passes of an output: pass -> plane -> nozzle row, with each pass's CR offset
        static List<(int cr, List<List<byte[]>> planes)> Passes(string file)
        {
            var text = Latin1.GetString(File.ReadAllBytes(file));
            var passes = new List<(int cr, List<List<byte[]>> planes)>();
            var command = new Regex(@"\G\x1b\*(p-|h|b)(\d+)([A-Za-z])");
            for (int i = text.IndexOf("\x1b*h4746P") + 8; ; )
            {
                var m = command.Match(text, i);
                if (!m.Success)
                    return passes;
                i += m.Length;
                int n = int.Parse(m.Groups[2].Value);
                var kind = m.Groups[1].Value + m.Groups[3].Value;
                if (kind == "p-P")
                    passes.Add((0, new List<List<byte[]>>()));
                else if (kind == "hI")
                    passes[passes.Count - 1] = (n, passes[passes.Count - 1].planes);
                else if (kind == "bP")
                    passes.Last().planes.Add(new List<byte[]>());
                else if (kind == "bV")
                {
                    passes.Last().planes.Last().Add(Latin1.GetBytes(text.Substring(i, n)));
                    i += n;
                }
            }
        }

        static bool Bit(byte[] row, int x) => (row[x / 8] & (0x80 >> (x % 8))) != 0;

        [Fact]
        public void InitialSettingsNeedTheSettingsFolder()
        {
            Assert.Equal((int)WpsDll.WpsErrorCode.WPS_ERROR_INITIALIZE, Host("/no/such/folder", "SAMPLE", "convert", "in.prn", TempFile(), PmAnswer).code);
        }

        [Fact]
        public void JobSettingsAnswerThePmCommandsOfTheSample()
        {
            var output = TempFile();
            var run = Host(Settings, "SAMPLE", "convert", Path.Combine(Settings, "sample.prn"), output, PmAnswer);
            Assert.Equal(0, run.code);
            Assert.Contains("PM commands: \x07PRNJOB01*IDSAMPLE;*TP6;*EF1;*IP2,2;*DN0;*AF384;*SD256,100;*FF;\n", run.output);
            Assert.Equal(5, Passes(output).Count);

            output = TempFile();
            run = Host(Settings, "NOMODEL", "convert", Path.Combine(Settings, "sample.prn"), output, PmAnswer);
            Assert.Contains("PM commands: \n", run.output);
            Assert.Contains("No Setting File Found.", run.output);
            Assert.False(File.Exists(output));
        }

        [Fact]
        public void ConversionCarriesTheRowsThroughTheMasksAndBlanksTheNgNozzle()
        {
            const int width = 64, height = 80, planes = 2, ngNozzle = 3;
            Func<int, int, int, bool> pixel = (p, y, x) => (x * 7 + y * 3 + p) % 5 < 2;
            var output = TempFile();
            Assert.Equal(0, Host(Settings, "SAMPLE", "convert", PrintData(width, height, planes, pixel), output, PmAnswer, "", "--ngNozzle=" + ngNozzle).code);
            var passes = Passes(output);
            Assert.Equal(4, passes.Count);
            for (int k = 0; k < passes.Count; k++)
            {
                int head = -64 + 32 * (k + 1);   // 64 nozzles fed 32 rows a pass
                Assert.Equal(k % 2, passes[k].cr);
                for (int p = 0; p < planes; p++)
                    for (int nozzle = 0; nozzle < 64; nozzle++)
                        for (int j = 0; j < width / 2; j++)
                        {
                            int y = head + nozzle, x = 2 * j + passes[k].cr;
                            bool expected = nozzle != ngNozzle && y >= 0 && y < height && pixel(p, y, x);
                            Assert.True(expected == Bit(passes[k].planes[p][nozzle], j), $"pass {k} plane {p} nozzle {nozzle} pixel {x}");
                        }
            }
        }

        [Fact]
        public void ConversionRefusesAnotherPrinterAndAMissingEffect()
        {
            var input = Path.Combine(Settings, "sample.prn");
            Assert.Equal((int)WpsDll.WpsErrorCode.WPS_ERROR_PRINTER, Host(Settings, "SAMPLE", "convert", input, TempFile(), "*CM8;*HS32,600;@PG10000;").code);

            var settings = Path.GetDirectoryName(TempFile());
            File.Copy(Path.Combine(Settings, "SAMPLE.ZIP"), Path.Combine(settings, "SAMPLE.ZIP"));
            Assert.Equal((int)WpsDll.WpsErrorCode.WPS_ERROR_EFFECT, Host(settings, "SAMPLE", "convert", input, TempFile(), PmAnswer).code);
        }

        [Fact]
        public void ConversionOfATruncatedInputEndsWithAPipeError()
        {
            var input = TempFile("trunc.prn");
            File.WriteAllBytes(input, File.ReadAllBytes(Path.Combine(Settings, "sample.prn")).Take(5000).ToArray());
            var run = Task.Run(() => Host(Settings, "SAMPLE", "convert", input, TempFile(), PmAnswer).code);
            Assert.True(run.Wait(10000));
            Assert.Equal((int)WpsDll.WpsErrorCode.WPS_ERROR_PIPE, run.Result);
        }

        [Fact]
        public void TerminateOrTheAbortFileBreaksARunningConversion()
        {
            var input = PrintData(64, 40000, 1, (p, y, x) => x == y % 64);
            var abortFile = TempFile("abort");
            File.WriteAllText(abortFile, "");
            // as the host's Ctrl+C does, and as a host that writes the abort-notification file, until the conversion takes it
            foreach (var abort in new Action[] { () => WpsDll.WpsConversionTerminate(), () => File.AppendAllText(abortFile, "abort") })
            {
                var run = Task.Run(() => Host(Settings, "SAMPLE", "convert", input, TempFile(), PmAnswer, "", "--abort-notification-file=" + abortFile));
                while (!run.Wait(20))
                    abort();
                Assert.Equal((int)WpsDll.WpsErrorCode.WPS_ERROR_CONVERSION_BREAK, run.Result.code);
                Assert.Contains("terminate by function call", run.Result.output);
            }
        }

        [Fact]
        public void NozzleCheckDrawsTheStaircaseOfEachPlane()
        {
            var output = TempFile();
            var run = Host(Settings, "SAMPLE", "nozzlecheck", "PRNJOB01*IDSAMPLE;*PQ2;*IP1,1;*FF;", output, PmAnswer, "@CL-2;");
            Assert.Equal(0, run.code);
            Assert.Matches(@"PM commands: \x07PRNJOB01\*IDSAMPLE;\*TP\d+;\*EF1;\*IP2,1;\*AF\d+;\*SD\d+,\d+;\*FF;", run.output);
            var passes = Passes(output);
            Assert.Equal(11, passes.Count);
            // each nozzle of each plane fires nozzleCheckWidth pixels, a step right of the nozzle above
            for (int p = 0; p < 2; p++)
                for (int nozzle = 0; nozzle < 64; nozzle++)
                {
                    var row = passes[2].planes[p][nozzle];
                    int start = NozzleCheckPattern.commentSpace.Width + (p * WpsDll.nozzleCheckStep + nozzle) * WpsDll.nozzleCheckWidth;
                    var fired = Enumerable.Range(0, row.Length * 8).Where(x => Bit(row, x));
                    Assert.Equal(Enumerable.Range(start, WpsDll.nozzleCheckWidth), fired);
                }
        }

        [Fact]
        public void SendDeliversTheFileToThePrinter()
        {
            var file = Path.Combine(Settings, "sample.prn");
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var receive = Task.Run(() =>
            {
                using (var client = listener.AcceptTcpClient())
                using (var received = new MemoryStream())
                {
                    client.GetStream().CopyTo(received);
                    return received.ToArray();
                }
            });
            Assert.Equal(0, Host("send", "127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port.ToString(), file).code);
            Assert.True(receive.Wait(10000));
            listener.Stop();
            Assert.Equal(File.ReadAllBytes(file), receive.Result);
        }

        [Fact]
        public void SendToAPortWhereNothingListensReturns()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
            listener.Stop();
            var send = Task.Run(() => Host("send", "127.0.0.1", port, Path.Combine(Settings, "sample.prn")).code);
            Assert.True(send.Wait(10000));
            Assert.Equal(0, send.Result);
        }
    }
}
