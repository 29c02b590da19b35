using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace WPS_DLL.Tests
{
    public class RuleTests
    {
        static string TempDir()
        {
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        static PassDivCond TwoPassCond(int totalNozzle = 8)
        {
            return new PassDivCondXml
            {
                pq = "2",
                passCR = 2,
                passPF = 1,
                totalPass = 2,
                totalNozzle = totalNozzle,
                feedTable = (totalNozzle / 2) + "," + (totalNozzle / 2),
                crOffsetTable = "0,1",
                effectIndexTable2 = new[] { "A,B", "A,B" },
                effectDataTable = new[] { "A,a.txt,0,0", "B,b.txt,1,1" },
            }.toPassDivCond();
        }

        [Fact]
        public void JobParameterReadsTheJobHeader()
        {
            var header = new byte[256];
            Encoding.ASCII.GetBytes("\x07" + "12345678*IDSAMPLE;*PQ2;*EF3;*IP1,2;*WF4;*DN1;*FF;\x1b%B0P"
                + "\x1b*r64S\x1b*r10T\x1b*r-4U\x1b*b2M\x1b*r1A").CopyTo(header, 0);
            var job = new JobParameter(header);
            Assert.Equal("12345678*IDSAMPLE;*PQ2;*EF3;*IP1,2;*WF4;*DN1;*FF;", job.pmCommands);
            Assert.Equal(("SAMPLE", "2", 3, 2, 2, 4, 1), (job.modelID, job.printQuality, job.efParam, job.dotSize, job.bitPerPix, job.dotFamily, job.direction));
            Assert.Equal(new Size(32, 10), job.orgFileImageSize);
            Assert.Equal((4, 4, 2), (job.colorMode, job.outColorMode, job.compressMode));
            Assert.Empty(job.planeSelection);

            var bare = new JobParameter(Encoding.ASCII.GetBytes("\x07" + "12345678*IDSAMPLE;"));
            Assert.Null(bare.pmCommands);
            Assert.Equal(("", 1, 1, null, new Size(0, 0)), (bare.printQuality, bare.bitPerPix, bare.colorMode, bare.dotFamily, bare.orgFileImageSize));
        }

        [Fact]
        public void PrintEffectMasksFollowOffsetsAndNgNozzles()
        {
            var dir = TempDir();
            File.WriteAllText(Path.Combine(dir, "a.txt"), "1000\n0100\n");
            File.WriteAllText(Path.Combine(dir, "b.txt"), "1100\n0011\n");
            var cond = TwoPassCond();
            Assert.True(cond.MakePrintEffects(dir, 2, "3,"));
            var a = cond.printEffects["A"].maskData;
            var b = cond.printEffects["B"].maskData;
            Assert.Equal(8, a.Length);
            Assert.Equal(new byte[] { 0xC0 }, a[0]);          // 2 bits a pixel, MSB first
            Assert.Equal(new byte[] { 0x30 }, a[1]);
            Assert.Equal(new byte[] { 0xC0 }, a[2]);          // the lines repeat over the nozzles
            Assert.Equal(new byte[] { 0x00 }, a[3]);          // NG nozzle
            Assert.Equal(new byte[] { 0xC3 }, b[0]);          // offsetPF 1: line 2 (0011), offsetCr 1: 1001
            Assert.Equal(new byte[] { 0x00 }, b[3]);

            cond.effectDataTable[1].effectFileName = "missing.txt";
            Assert.False(cond.MakePrintEffects(dir, 2, ""));
            File.WriteAllText(Path.Combine(dir, "a.txt"), "100\n");   // 3 pixels fill no mask length
            Assert.False(cond.MakePrintEffects(dir, 1, ""));
        }

        [Fact]
        public void TwoPassDividerWalksTheEstimatedPasses()
        {
            var cond = TwoPassCond();
            cond.moeResolution = 7200;
            var divider = new PassDivider(cond, new Size(64, 20), 1, 600, 64);
            int estimated = divider.EstimateWholePass(20);
            Assert.Equal(estimated, cond.EstimateWholePass(20));
            var crOffsets = new List<int>();
            int passes = 0;
            bool end;
            do
            {
                end = divider.ProceedPass(out int feed, out int top, out int bottom);
                passes++;
                Assert.Equal(4 * 7200 / 600, feed);
                Assert.Equal(top + 7, bottom);
                crOffsets.Add(cond.crOffsetTable[divider.FeedTableIndex]);
            } while (!end);
            Assert.Equal(7, passes);
            Assert.Equal(passes, estimated);
            Assert.Equal(new[] { 0, 1, 0, 1, 0, 1, 0 }, crOffsets);
            Assert.Equal(8, divider.GetTotalPassHeight(0));
        }

        [Fact]
        public void WpsQueueKeepsOrderAcrossItsWrap()
        {
            var queue = new WpsQueue(4);
            queue.Enqueue(new byte[] { 1, 2, 3 }, 0, 3);
            Assert.Equal(1, queue.Dequeue());
            Assert.Equal(2, queue.Dequeue());
            queue.Enqueue(new byte[] { 9, 4, 5, 6 }, 1, 3);   // wraps round the end of the buffer
            queue.Enqueue(7);                                 // past the capacity
            Assert.Equal(5, queue.Count);
            Assert.Equal(3, queue.Peek());
            var data = new byte[6];
            queue.Dequeue(data, 1, 5);
            Assert.Equal(new byte[] { 0, 3, 4, 5, 6, 7 }, data);
            Assert.Equal(0, queue.Count);
            Assert.Throws<InvalidOperationException>(() => queue.Dequeue());
        }

        [Fact]
        public void PassDivCondXmlRoundTripsThroughFileAndZip()
        {
            var dir = TempDir();
            var withEmptyRow = TwoPassCond(16);
            withEmptyRow.effectIndexTable2.Add(new string[0]);   // a plane with no effect: its row is written as null
            var conds = new[] { new PassDivCondXml(TwoPassCond()), new PassDivCondXml(withEmptyRow) { pq = "1" } };
            var file = Path.Combine(dir, "MODEL.WPS");
            PassDivCondXml.SaveToFile(conds, file);
            var zip = Path.Combine(dir, "MODEL.ZIP");
            using (var zf = ZipFile.Create(zip))
            {
                zf.BeginUpdate();
                zf.Add(file, "MODEL.WPS");
                zf.CommitUpdate();
            }
            foreach (var loaded in new[] { PassDivCondXml.LoadFromFile(file), PassDivCondXml.LoadFromZipFile(zip) })
            {
                Assert.Equal(new[] { "2", "1" }, loaded.Select(c => c.pq));
                Assert.All(loaded, c => Assert.Equal("MODEL", c.printerName));
                var cond = loaded[1].toPassDivCond();
                Assert.Equal((16, 2, 1, 2), (cond.totalNozzle, cond.passCR, cond.passPF, cond.totalPass));
                Assert.Equal(new[] { 8, 8 }, cond.feedTable);
                Assert.Equal(new[] { 0, 1 }, cond.crOffsetTable);
                Assert.Equal(new[] { "A", "B" }, cond.effectIndexTable2[1]);
                Assert.Empty(cond.effectIndexTable2[2]);
                Assert.Equal(("B", "b.txt", 1, 1), (cond.effectDataTable[1].ID, cond.effectDataTable[1].effectFileName, cond.effectDataTable[1].offsetCr, cond.effectDataTable[1].offsetPF));
            }
        }

        // the in-pipe of a conversion, holding the whole print data
        static RtlStreamHandler Reader(string text)
        {
            var name = "rtl_" + Guid.NewGuid().ToString("N");
            var server = new NamedPipeServerStream(name, PipeDirection.Out);
            var client = new NamedPipeClientStream(".", name, PipeDirection.In);
            var connected = server.WaitForConnectionAsync();
            client.Connect(10000);
            connected.Wait();
            var data = Encoding.GetEncoding(28591).GetBytes(text);
            server.Write(data, 0, data.Length);
            return new RtlStreamHandler(new BinaryReader(client));
        }

        static string Job(string id, int width, int height) => "\x07" + id + "*IDSAMPLE;*PQ2;*IP1,2;*FF;\x1b%B0P\x1b*r" + width * 2 + "S\x1b*r" + height + "T\x1b*r-1U\x1b*b0M\x1b*r1A";

        [Fact]
        public void RtlStreamHandlerSkipsRowsAndBlankRowsAndFindsTheNextJob()
        {
            // 50 rows of 997 bytes, more than the reader queues at once; rows 11-13 blank.
            // Each row starts with its number, and its other pixels read as a row command.
            var text = new StringBuilder(Job("TESTJOB1", 4000, 50));
            for (int y = 0; y < 50; y++)
                text.Append(y == 11 ? "\x1b*b3Y" : y == 12 || y == 13 ? "" : "\x1b*b997W" + (char)y + string.Concat(Enumerable.Repeat("\x1b*bW", 249)));
            text.Append("\x1b*rC\x1b" + "E" + Job("TESTJOB2", 8, 1));
            var reader = Reader(text.ToString());

            Assert.Equal(1, reader.GetPrnBandData(12, 1, out var band));
            Assert.All(band[0][0], b => Assert.Equal(0, b));
            Assert.Equal(1, reader.GetPrnBandData(45, 1, out band));
            Assert.Equal(45, band[0][0][0]);
            Assert.Equal(46, reader.readingLine);

            Assert.True(reader.CheckRemainingData());
            Assert.Equal(0, reader.StartPickQueueData());
            Assert.Equal("\x07TESTJOB2*IDSAMPLE;*PQ2;*IP1,2;*FF;", reader.parameter.pmCommands);
        }

        [Fact]
        public void RtlStreamHandlerReadsAndSkipsRowsLongerThanItsQueue()
        {
            var wide = "\x1b*b40000W" + new string('U', 40000);
            var reader = Reader(Job("WIDEJOB1", 160000, 4) + wide + "\x1b*b2W\x01\x02" + wide + "\x1b*b1W\x03\x1b*rC\x1b" + "E");
            List<List<byte[]>> band = null, last = null;
            var read = Task.Run(() => (reader.GetPrnBandData(0, 2, out band), reader.GetPrnBandData(3, 1, out last)));
            Assert.True(read.Wait(10000));
            Assert.Equal((2, 1), read.Result);
            Assert.Equal(new byte[] { 1, 2 }, band[0][1].Take(2));
            Assert.Equal(3, last[0][0][0]);
        }

        [Fact]
        public void RtlStreamHandlerSeesTheEndOfRasterThatStartsARead()
        {
            // the reader's first read takes 38912 bytes: the end of raster starts its second
            var head = Job("ENDJOB01", 160000, 2);
            int length = 38912 - head.Length - "\x1b*b00000W".Length;
            var reader = Reader(head + "\x1b*b" + length + "W" + new string('U', length) + "\x1b*rC\x1b" + "E");
            var read = Task.Run(() => reader.GetPrnBandData(0, 2, out _));
            Assert.True(read.Wait(10000));
            Assert.Equal(1, read.Result);
        }

        [Fact]
        public void PackBitsRoundTripsRunsAndLiterals()
        {
            var row = new byte[] { 1, 2, 3, 7, 7, 7, 7, 7, 4 }.Concat(Enumerable.Repeat((byte)0, 200)).Concat(Enumerable.Range(0, 150).Select(i => (byte)i)).ToArray();
            var packed = new byte[row.Length * 2];
            int length = PackBits.packbits(row, packed, row.Length);
            Assert.True(length < row.Length);
            var unpacked = new byte[row.Length];
            Assert.Equal(row.Length, PackBits.unpackbits(packed, unpacked, length));
            Assert.Equal(row, unpacked);
            Assert.Equal(-1, PackBits.unpackbits(new byte[] { 5, 1 }, unpacked, 2));   // literal longer than its data
        }

        [Fact]
        public void AesRoundTrip()
        {
            var cipher = CryptographyUtil.AesEncrypt("zip password");
            Assert.NotEqual("zip password", cipher);
            Assert.Equal("zip password", CryptographyUtil.AesDecrypt(cipher));
        }
    }
}
