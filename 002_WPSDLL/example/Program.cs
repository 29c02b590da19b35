// Example print host: does the host's part around WPS_DLL and no more.
// The printer is a device and is not rebuilt here: its PM answer comes on the command line,
// the passes go to a file, and "send" sends a file to whatever listens at host:port.
using System;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using WPS_DLL;

namespace WpsHost
{
    public static class Program
    {
        private const string Usage = "usage: WpsHost <settingsDir> <model> convert <input.prn> <output.prn> \"<PMans>\" [\"<VJdefault>\"] [\"<options>\"]\n"
            + "       WpsHost <settingsDir> <model> nozzlecheck \"<basePmCommands>\" <output.prn> \"<PMans>\" [\"<VJdefault>\"]\n"
            + "       WpsHost send <host> <port> <file>";
        private static readonly WpsDll.WriteLog writeLog = (level, text) => Console.WriteLine("log: " + Marshal.PtrToStringUni(text));
        private static int lastProgress = -1;
        private static readonly WpsDll.StatusReportCallBack statusReport = (kind, value) =>
        {
            if (kind == (int)WpsDll.ReportStatus.Progress && value != lastProgress)
                Console.WriteLine("progress: " + (lastProgress = value) + "%");
        };

        public static int Main(string[] args)
        {
            if (args.Length == 4 && args[0] == "send")
            {
                new WpsDll().StartClientToSendFile(args[1], int.Parse(args[2]), args[3]);
                return 0;
            }
            if (args.Length < 6 || (args[2] != "convert" && args[2] != "nozzlecheck"))
            {
                Console.Error.WriteLine(Usage);
                return 1;
            }
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; WpsDll.WpsConversionTerminate(); };
            int ret = WpsDll.WpsInitialSettings(Auto(args[0]), writeLog, statusReport);
            if (ret == 0)
                ret = args[2] == "convert" ? Convert(args) : NozzleCheck(args);
            WpsDll.WpsFinish();
            Console.WriteLine("return code: " + ret);
            return ret;
        }

        private static int Convert(string[] args)
        {
            var header = new byte[256];
            using (var input = File.OpenRead(args[3]))
                input.Read(header, 0, header.Length);
            var headerPtr = Marshal.AllocHGlobal(header.Length);
            Marshal.Copy(header, 0, headerPtr, header.Length);
            string vjDefault = args.Length > 6 ? args[6] : "";
            var pmCommands = WpsDll.WpsJobSettings(Auto(args[1]), headerPtr, Ansi(vjDefault), vjDefault.Length);
            Console.WriteLine("PM commands: " + Marshal.PtrToStringAnsi(pmCommands));
            int ret = WpsDll.WpsOptionSettings(Auto(args.Length > 7 ? args[7] : ""));
            if (ret != 0)
                return ret;
            string inName = "wps_in_" + Guid.NewGuid().ToString("N");
            Task.Run(() => Serve(inName, PipeDirection.Out, pipe => { using (var input = File.OpenRead(args[3])) input.CopyTo(pipe); }));
            return Collect(args[4], outName => WpsDll.WpsConversionStart(Ansi(args[5]), args[5].Length, Auto(@"\\.\pipe\" + inName), Auto(@"\\.\pipe\" + outName)));
        }

        private static int NozzleCheck(string[] args)
        {
            string vjDefault = args.Length > 6 ? args[6] : "";
            var pmCommands = WpsDll.WpsNozzleCheckSetting(Auto(args[1]), Auto(args[3]), Ansi(vjDefault), vjDefault.Length);
            Console.WriteLine("PM commands: " + Marshal.PtrToStringAnsi(pmCommands));
            return Collect(args[4], outName => WpsDll.WpsOutNozzleCheckPattern(Ansi(args[5]), args[5].Length, Auto(@"\\.\pipe\" + outName)));
        }

        // runs the DLL's call while a pipe server writes what it sends into outputFile
        private static int Collect(string outputFile, Func<string, int> run)
        {
            string outName = "wps_out_" + Guid.NewGuid().ToString("N");
            var collect = Task.Run(() => Serve(outName, PipeDirection.In, pipe => { using (var output = File.Create(outputFile)) pipe.CopyTo(output); }));
            int ret = run(outName);
            // a call that failed before it opened the pipe leaves the server waiting
            collect.Wait(ret == 0 ? -1 : 1000);
            return ret;
        }

        private static void Serve(string pipeName, PipeDirection direction, Action<Stream> transfer)
        {
            try
            {
                using (var server = new NamedPipeServerStream(pipeName, direction))
                {
                    server.WaitForConnection();
                    transfer(server);
                }
            }
            catch (IOException) { }   // the DLL stopped reading: a cancel or an error it reports itself
        }

        private static IntPtr Auto(string text) => Marshal.StringToHGlobalAuto(text);
        private static IntPtr Ansi(string text) => Marshal.StringToHGlobalAnsi(text);
    }
}
