using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace pm_utils.Tests
{
    public class PmUtilsTests
    {
        const string Text = "first line\nsecond line, ü\n";

        // runs the built pm_utils.exe under mono, as its user starts it
        static (int code, string stdout, string stderr) Run(params string[] args)
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pm_utils.exe");
            var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (var process = Process.Start(info))
            {
                var stdout = process.StandardOutput.ReadToEndAsync();
                var stderr = process.StandardError.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, stdout.Result, stderr);
            }
        }

        static string TempFile(string text = null)
        {
            var path = Path.GetTempFileName();
            if (text != null) File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void EncryptThenDecryptThroughFiles()
        {
            string input = TempFile(Text), cipher = TempFile(), plain = TempFile();
            Assert.Equal(0, Run("encrypt", input, cipher).code);
            Assert.NotEqual(Text, File.ReadAllText(cipher));
            Assert.Equal(0, Run("decrypt", cipher, plain).code);
            Assert.Equal(Text, File.ReadAllText(plain));
        }

        [Fact]
        public void EncryptThenDecryptThroughStdout()
        {
            var encrypted = Run("encrypt", TempFile(Text));
            Assert.Equal(0, encrypted.code);
            var decrypted = Run("decrypt", TempFile(encrypted.stdout));
            Assert.Equal(0, decrypted.code);
            Assert.Equal(Text, decrypted.stdout);
        }

        [Fact]
        public void WrongCommandIsEchoedWithExitCodeOne()
        {
            var result = Run("scramble", "in.txt");
            Assert.Equal(1, result.code);
            Assert.Equal("scramble", result.stderr.Trim());
        }

        [Fact]
        public void TextThatIsNoCipherGivesItsMessage()
        {
            var result = Run("decrypt", TempFile("plain words, not base64"));
            Assert.Equal(1, result.code);
            Assert.Contains("Base-64", result.stderr);
            Assert.Equal("", result.stdout);
        }
    }
}
