/*
 * Parses a raster print job arriving as bytes through a named-pipe-backed BinaryReader, buffering
 * it in a WpsQueue and handing it out as per-colour bit rows. The constructor runs
 * StartPickQueueData, which collects the header commands up to the raster start command and builds
 * the JobParameter that later calls rely on for width, bits per pixel, colour count and
 * compression. GetPrnBandData fills bands of rows, using SkipPrnLineData to move forward and
 * GetPrnLineData to decode each row, while readingLine and blankLine carry the position between
 * calls. CheckRemainingData consumes what follows the end-of-job command and reports whether
 * another job starts.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace WPS_DLL
{
    public class RtlStreamHandler
    {
        /// <summary>
        /// Capacity of the byte queue and of each pipe read; it also caps a single raster payload
        /// at BufMax - 1 bytes.
        /// </summary>
        private const int BufMax = 38912;

        private WpsQueue dataBuf = new WpsQueue(BufMax);
        /// <summary>
        /// Set once a short read contains the end-of-job byte sequence; after that no more pipe
        /// reads happen and the queue is only drained.
        /// </summary>
        private bool endFile = false;
        /// <summary>
        /// endJob is set when the end-of-job command has been consumed; nextJob is set when the
        /// 0x07 byte that StartPickQueueData waits for follows it.
        /// </summary>
        public bool endJob = false;
        public bool nextJob = false;
        /// <summary>
        /// Index of the next image row the stream will deliver; GetPrnLineData and SkipPrnLineData
        /// advance it.
        /// </summary>
        public int readingLine { get; private set; }
        public Size orgFileImageSize = new Size(0, 0);
        private BinaryReader prnFileStream;
        private int fileOffset = 0;
        public List<byte> headerCommand = new List<byte>();
        public JobParameter parameter;
        private byte[] readData = new byte[BufMax];
        /// <summary>
        /// Blank rows announced by a 'Y' command that have not yet been emitted or skipped.
        /// </summary>
        private int blankLine;

        /// <summary>
        /// If the header cannot be parsed, the constructor returns early with orgFileImageSize at 0
        /// by 0 and parameter possibly null, so callers must not go on to read lines.
        /// </summary>
        public RtlStreamHandler(BinaryReader fileStream, int fileOffset = 0)
        {
            readingLine = 0;
            this.fileOffset = fileOffset;
            prnFileStream = fileStream;
            endFile = false;
            if (StartPickQueueData() < 0) return;
            orgFileImageSize = new Size(parameter.orgFileImageSize.Width, parameter.orgFileImageSize.Height);
            endJob = false;
            nextJob = false;
        }

        /// <summary>
        /// endPickPrnData only resets readingLine; the reader and its pipe are not closed here.
        /// </summary>
        ~RtlStreamHandler()
        {
            //データ取得終了
            endPickPrnData();
        }

        //キューの残りデータ数がデータサイズ以下であれば、キューにデータを入れる。
        private bool checkQueue_CheckEoR(int dataLength = 1)
        {
            var readBytes = Math.Max(dataLength + 1, dataBuf.Count);

            while (dataBuf.Count < readBytes && !endFile)
            {
                //読み込むバイト数
                int count = BufMax - dataBuf.Count;
                int readCount = prnFileStream.BaseStream.Read(readData, 0, count);
                if (WpsDll.ByteSearch(readData, new byte[] { 27, 42, 114, 67 }, 0) > 0)
                    endFile = true;
                foreach (var d in readData.Take(readCount))
                    dataBuf.Enqueue(d);
            }
            return endFile;
        }
        //キューの残りデータ数がデータサイズ以下であれば、キューにデータを入れる。
        //ファイルストリーム入力に限りEoFチェックを行いたい場合には、このメソッドは使わない。
        private bool checkQueue(int dataLength = 1)
        {
            // Refills only while fewer than min(dataLength + 1, BufMax) bytes are queued, e.g.
            // with dataLength 1 and an empty queue it reads once, up to 38912 bytes. Each read
            // requests only the free space, so the queue never exceeds BufMax.
            var readBytes = Math.Max(Math.Min(dataLength + 1, BufMax), dataBuf.Count);

            while (dataBuf.Count < readBytes && !endFile)
            {
                // The base stream must be a NamedPipeClientStream or this cast throws; a dropped
                // pipe and a zero-byte read both end in IOException rather than a quiet end of
                // data.
                if (!((NamedPipeClientStream)prnFileStream.BaseStream).IsConnected)
                    throw new IOException("Stream is dis connected.");
                //読み込むバイト数
                int count = BufMax - dataBuf.Count;
                int readCount = prnFileStream.BaseStream.Read(readData, 0, count);
                if (readCount == 0)
                    throw new IOException("Stream is dis connected.");
                // End of input is assumed only when a read came back shorter than requested and
                // contains 0x1B 0x2A 0x72 0x43, the same bytes GetPrnLineData treats as end of
                // job.
                if (readCount < count && WpsDll.ByteSearch(readData.Take(readCount).ToArray(), new byte[] { 27, 42, 114, 67 }, 0) >= 0)
                    endFile = true;
                dataBuf.Enqueue(readData, 0, readCount);
            }
            return endFile;
        }

        /// <summary>
        /// Returns null only when the queue is still empty after refilling, i.e. after endFile;
        /// callers that cast the result to byte then get InvalidOperationException.
        /// </summary>
        private byte? ReadByte()
        {
            checkQueue();
            if (dataBuf.Count <= 0) return null;
            return dataBuf.Dequeue();
        }

        private byte? PeekChar()
        {
            checkQueue();
            if (dataBuf.Count <= 0) return null;
            return dataBuf.Peek();
        }

        /// <summary>
        /// May return fewer than dataLength bytes once input has ended; the rest of buf is left
        /// unchanged.
        /// </summary>
        private int Read(byte[] buf, int index, int dataLength)
        {
            checkQueue(dataLength);
            var readBytes = Math.Min(dataLength, dataBuf.Count);
            dataBuf.Dequeue(buf, index, readBytes);
            return readBytes;
        }

        private byte[] ReadBytes(int dataLength)
        {
            checkQueue(dataLength);
            var readBytes = Math.Min(dataLength, dataBuf.Count);
            var ret = new byte[readBytes];
            dataBuf.Dequeue(ret, 0, readBytes);
            return ret;
        }

        /// <summary>
        /// Returns 0 when the header is complete and contains a form-feed marker, otherwise -1. Any
        /// exception inside the try, such as reading past the end or a command longer than
        /// tempChars holds, is also reported as -1.
        /// </summary>
        public int StartPickQueueData()
        {
            int ret = -1;
            headerCommand.Clear();
            byte[] temp = new byte[2];
            byte[] tempChars = new byte[100];
            byte byteChar = 0;
            int tempIndex = 0;
            // fileOffset bytes are discarded one at a time before the search for the job start.
            if (fileOffset != 0)
            {
                //正直いって嫌な設計。ありえない例外をネストが深くなり過ぎと知りつつStartPickQueueData()、checkQueue()に持たせました。
                //ありえない例外とは、ドライバやアプリケーションメモリへのアクセスに関わることで、通常は発生しないが、発生したときには気がつきたいものです。
                for (int i = 0; i < fileOffset; i++) ReadByte();
            }

            try
            {
                // Everything before the first 0x07 byte is dropped; that byte starts
                // headerCommand.
                while (byteChar != 0x07) { byteChar = (byte)ReadByte(); }
                headerCommand.Add(byteChar);
                bool isFoundRast = false;
                //RasterGraphicsTransferMode (r[0|1|2|3]A)コマンドが出現するまでのコマンドを取得する。
                do
                {

                    // When the previous scan stopped on an ESC, byteChar is still 0x1B, so that
                    // ESC is handled without reading a new byte.
                    if (byteChar != 0x1B)
                    {
                        byteChar = (byte)ReadByte();
                        headerCommand.Add(byteChar);
                    }
                    if (byteChar == 0x1B)
                    {
                        temp[0] = (byte)ReadByte();
                        if (temp[0] == 0x2A)
                        {
                            tempChars[0] = temp[0];
                            tempChars[1] = (byte)ReadByte();
                            if (tempChars[1] == 0x72)
                            {
                                tempIndex = 2;
                                byteChar = (byte)ReadByte();
                                // Collects the parameter of an ESC * r command until its final 'A'
                                // or a new ESC; the terminator is kept in tempChars either way.
                                while (byteChar != 0x41 && byteChar != 0x1B)
                                {
                                    tempChars[tempIndex++] = byteChar;
                                    byteChar = (byte)ReadByte();
                                }
                                tempChars[tempIndex++] = byteChar;
                                if (byteChar == 0x41)
                                {
                                    var str = Encoding.ASCII.GetString(tempChars, 0, tempIndex);
                                    // The text starts at '*', so "ESC*r1A" gives "*r1A", which
                                    // matches; only this raster start command ends the header
                                    // loop.
                                    var reg = Regex.IsMatch(str, "r[0-9]+A");
                                    if (reg)
                                        isFoundRast = true;
                                }
                                for (int i = 0; i < tempIndex; i++) headerCommand.Add(tempChars[i]);
                            }
                            else
                            {
                                headerCommand.Add(tempChars[0]);
                                headerCommand.Add(tempChars[1]);
                            }
                        }
                        else
                        {
                            headerCommand.Add(temp[0]);
                        }
                    }
                } while (!isFoundRast);

                ret = 0;
                readingLine = 0;
                parameter = new JobParameter(headerCommand.ToArray());


                var str_headerCommand = Encoding.ASCII.GetString(headerCommand.ToArray());
                // found is the index just past "*FF;" or, failing that, "*FF0;"; e.g. "*FF;" at
                // index 10 gives 14, and pmCommands becomes the first 14 characters.
                var found = (str_headerCommand.IndexOf("*FF;") >= 0) ? str_headerCommand.IndexOf("*FF;") + "*FF;".Length : (str_headerCommand.IndexOf("*FF0;") >= 0) ? str_headerCommand.IndexOf("*FF0;") + "*FF0;".Length : 0;
                if (found > 0)
                {
                    //ジョブ情報から客先フォーム番号設定されているときはここで解析して取得してください
                    //指示書を変えられると困るので、パリストに検出すべきコマンドが省略されているときの対応はここではやりません。
                    parameter.pmCommands = str_headerCommand.Substring(0, found);
                }
                else
                {
                    ret = -1;
                }
            }
            catch
            {
                ret = -1;
            }

            return ret;
        }

        //指定行のデータを取得(取得行数:height)
        public int GetPrnBandData(int startLine, int height, out List<List<byte[]>> bandData)
        {
            // Allocates colorMode planes of height rows, each (Width * bitPerPix + 7) / 8 bytes,
            // e.g. width 1000 at 2 bits gives 250 bytes, then moves to startLine and decodes rows
            // into them. Returns the number of rows filled, fewer than height when the job or
            // input ends, or -1 when skipping does not land readingLine on startLine.
            int ret = 0;
            bandData = new List<List<byte[]>>(parameter.colorMode.Value);
            for (int i = 0; i < parameter.colorMode.Value; i++)
            {
                bandData.Add(new List<byte[]>(height));
                for (int j = 0; j < height; j++)
                    bandData[i].Add(new byte[(orgFileImageSize.Width * parameter.bitPerPix.Value + 7) / 8]);
            }
            SkipPrnLineData(startLine - readingLine);
            if (startLine != readingLine) return -1;
            //途中からいきなり、同一ライン数さえ合致すればスキップして再開とはいかない。
            //圧縮方法が不明であったり、ライン先頭にいきなり改行出力があるためである。
            //合致しない場合は線を引いてごまかしたり、途切れないように改行→EndPage パリスト生成→開始Pageから印刷などの工夫が必要

            for (int i = 0; i < height; i++)
            {
                // A row that yields 0 means no more data or the end-of-job command; the remaining
                // rows stay zero from allocation.
                if (GetPrnLineData(ref bandData, i) == 0)
                {
                    ret = i;
                    break;
                }
                ret = i + 1;
            }
            return ret;
        }
        /// <summary>
        /// 残データ存在チェック
        /// </summary>
        /// <returns></returns>
        public bool CheckRemainingData()
        {
            // Scans input for the end-of-job command 0x1B 0x2A 0x72 0x43, discarding everything
            // before it, then drops bytes up to but not including the next 0x07 so
            // StartPickQueueData can find it. Returns nextJob, which stays false if input ends
            // first.
            byte[] temp = new byte[2];
            while (dataBuf.Count > 0)
            {
                Read(temp, 0, 1);

                if (temp[0] == 0x1B)
                {
                    Read(temp, 0, 1);
                    if (temp[0] == 0x2A)
                    {
                        Read(temp, 0, 1);
                        if (temp[0] == 0x72)
                        {
                            byte byteChar;
                            int byteInt;
                            byteInt = ReadByte() ?? int.MinValue;
                            if (byteInt == 0x43)
                            {
                                endJob = true;
                                byteChar = 0;
                                while ((PeekChar() ?? int.MinValue) != 0x07 && dataBuf.Count > 0)
                                {
                                    byteChar = (byte)ReadByte();
                                }
                                if ((PeekChar() ?? int.MinValue) == 0x07)
                                    nextJob = true;
                                break;
                            }
                        }
                    }
                }
            }
            return nextJob;
        }
        //１行解析およびラスタデータ取得
        private int GetPrnLineData(ref List<List<byte[]>> bandData, int line)
        {
            // Fills row line of every plane from the next ESC * b commands and returns 1 when a
            // row is completed or taken from pending blanks, 0 when input runs out or the
            // end-of-job command is reached.
            int ret = 0;
            int colorNo = 0;
            byte[] temp = new byte[2];
            byte[] tempChars = new byte[100];
            // Decode buffer with 128 bytes of headroom beyond the row width for decompressed
            // output.
            byte[] outData = new byte[orgFileImageSize.Width * parameter.bitPerPix.Value / 8 + 128];
            int tempIndex;
            if (blankLine > 0)
            {
                //"パリストプリンタで複数行空白を出力したとき"
                for (colorNo = 0; colorNo < parameter.colorMode.Value; colorNo++)
                {
                    for (int i = 0; i < (orgFileImageSize.Width * parameter.bitPerPix.Value + 7) / 8; i++) bandData[colorNo][line][i] = 0;
                }

                colorNo = 0;
                readingLine++;
                blankLine--;
                ret++;
            }
            else
            {
                while (dataBuf.Count > 0)
                {
                    tempIndex = 0;

                    Read(temp, 0, 1);
                    if (temp[0] == 0x1B)
                    {
                        Read(temp, 0, 1);
                        if (temp[0] == 0x2A)
                        {
                            Read(temp, 0, 1);
                            // Only ESC * b (raster data and settings) and ESC * r are acted on;
                            // other escape sequences are passed over byte by byte.
                            if (temp[0] == 0x62 || temp[0] == 0x72)
                            {
                                if (temp[0] == 0x72)
                                {
                                    int byteInt = ReadByte() ?? int.MinValue;
                                    // Any ESC * r other than 'C' is ignored; 'C' ends the job and
                                    // the bytes before the next 0x07 are discarded.
                                    if (byteInt != 0x43) continue;
                                    byte byteChar;
                                    endJob = true;
                                    byteChar = 0;
                                    while ((PeekChar() ?? int.MinValue) != 0x07 && dataBuf.Count > 0)
                                    {
                                        byteChar = (byte)ReadByte();
                                    }
                                    if ((PeekChar() ?? int.MinValue) == 0x07)
                                        nextJob = true;
                                    break;
                                }

                                int tempLength;

                                Read(temp, 0, 1);
                                // Decimal digits form the count, e.g. "ESC*b120W" gives tempLength
                                // 120 and command letter 'W'; a command with no digits parses as
                                // 0.
                                while (tempIndex < tempChars.Length && temp[0] >= 0x30 && temp[0] <= 0x39)
                                {
                                    tempChars[tempIndex++] = temp[0];
                                    Read(temp, 0, 1);
                                }
                                int.TryParse(Encoding.ASCII.GetString(tempChars, 0, tempIndex), out tempLength);

                                // 'V' fills the current plane and moves on to the next; 'W' fills
                                // the current plane and ends the row, so with colorMode 4 a row is
                                // V, V, V, W for planes 0 to 3.
                                if (temp[0] == 0x56 || temp[0] == 0x57) //'V' or 'W' Send data
                                {
                                    if (tempLength > 0)
                                    {
                                        int inDataLength = 0;
                                        // Payloads are cut to BufMax - 1 bytes, the most
                                        // checkQueue guarantees to have queued for one request.
                                        var inData = new byte[Math.Min(tempLength, BufMax - 1)];
                                        Read(inData, 0, inData.Length);
                                        // compressMode 0 copies raw bytes; any other mode is
                                        // decoded with PackBits into outData.
                                        if (parameter.compressMode == 0)
                                        {
                                            inDataLength = Math.Min(inData.Length, outData.Length);
                                            Array.Copy(inData, outData, inDataLength);
                                        }
                                        else
                                        {
                                            inDataLength = PackBits.unpackbits(inData, outData, inData.Length);
                                        }
                                        Array.Copy(outData, bandData[colorNo][line], Math.Min(Math.Min(inDataLength, outData.Length), bandData[colorNo][line].Length));
                                        // Bytes past the decoded length are zeroed, so the row
                                        // holds nothing beyond the payload.
                                        for (int i = inDataLength; i < (orgFileImageSize.Width * parameter.bitPerPix.Value + 7) / 8; i++) bandData[colorNo][line][i] = 0;
                                    }
                                    else
                                    {
                                        for (int i = 0; i < (orgFileImageSize.Width * parameter.bitPerPix.Value + 7) / 8; i++) bandData[colorNo][line][i] = 0;
                                    }
                                    colorNo = (colorNo + 1) % parameter.colorMode.Value;
                                }
                                if (temp[0] == 0x57)
                                {
                                    colorNo = 0;
                                    readingLine++;
                                    ret++;
                                    break;
                                }
                                else if ((char)temp[0] == 'Y')
                                {
                                    colorNo = 0;
                                    // 'Y' adds tempLength blank rows and the recursive call emits
                                    // the first of them into this row, e.g. "ESC*b3Y" fills this
                                    // row with zeros and leaves blankLine at 2.
                                    blankLine += tempLength;

                                    ret = GetPrnLineData(ref bandData, line);
                                    break;
                                }
                                else if ((char)temp[0] == 'M' && tempIndex > 0)
                                {
                                    // 'M' takes the compression mode from the first digit only,
                                    // e.g. "ESC*b2M" gives 2; parsing then continues with the next
                                    // command.
                                    parameter.compressMode = (int)Char.GetNumericValue((char)tempChars[0]);
                                }
                            }
                        }
                    }
                }
            }
            return ret;
        }
        //一定ライン数スキップ
        public int SkipPrnLineData(int skipLine)
        {
            // Advances past skipLine rows without decoding, first from pending blanks and then
            // from ESC * b commands, and returns the number of rows skipped. E.g. blankLine 5 and
            // skipLine 3 leaves blankLine 2; blankLine 2 and skipLine 5 uses both blanks, then
            // skips 3 rows from the stream.
            int ret = 0;
            int lineCount = 0;
            int inDataLength;
            int tempIndex = 0;
            byte[] temp = new byte[2];
            byte[] tempChars = new byte[100];
            if (skipLine == 0) return ret;
            if (blankLine > 0)
            {
                var tempLine = blankLine - skipLine;
                if (tempLine >= 0)
                {
                    blankLine = tempLine;
                    ret = skipLine;
                    readingLine += skipLine;
                    return ret;
                }
                else
                {
                    ret = blankLine;
                    readingLine += blankLine;
                    blankLine = 0;
                    skipLine = -tempLine;
                }
            }
            while (dataBuf.Count > 0)
            {
                tempIndex = 0;
                Read(temp, 0, 1);
                if (temp[0] == 0x1B)
                {
                    Read(temp, 0, 1);
                    if (temp[0] == 0x2A)
                    {
                        Read(temp, 0, 1);
                        if (temp[0] == 0x62)
                        {
                            Read(temp, 0, 1);
                            while (tempIndex < tempChars.Length && temp[0] >= 0x30 && temp[0] <= 0x39)
                            {
                                tempChars[tempIndex++] = temp[0];
                                Read(temp, 0, 1);
                            }
                            int.TryParse(Encoding.ASCII.GetString(tempChars, 0, tempIndex), out inDataLength);
                            if (temp[0] == 0x4D && tempIndex > 0)
                            {
                                parameter.compressMode = (int)Char.GetNumericValue((char)tempChars[0]);
                            }
                            else if (temp[0] == 0x57 || temp[0] == 0x56)   //'V' or 'W' Send data
                            {
                                checkQueue(inDataLength);
                                if (inDataLength < dataBuf.Count)
                                    ReadBytes(inDataLength);
                            }
                            else if (temp[0] == 0x59)   //'Y' blank lines
                            {
                                // A 'Y' that crosses the target counts only up to skipLine and
                                // keeps the rest as pending blanks, e.g. lineCount 1, skipLine 3
                                // and "ESC*b5Y" give blankLine 3 and lineCount 3.
                                blankLine = Math.Max(lineCount + inDataLength - skipLine, 0);
                                lineCount = Math.Min(lineCount + inDataLength, skipLine);
                            }
                            if (temp[0] == 0x57)
                            {
                                lineCount++;
                            }
                            if (lineCount >= skipLine)
                            {
                                break;
                            }
                        }
                    }
                }
            }
            ret += lineCount;
            readingLine += lineCount;
            return ret;
        }

        /// <summary>
        /// Resets readingLine and returns 0 when a reader was given, -1 otherwise; the stream
        /// itself is left open.
        /// </summary>
        public int endPickPrnData()
        {
            int ret = -1;

            if (prnFileStream != null)
            {
                try
                {
                    readingLine = 0;
                    ret = 0;
                }
                catch (Exception) { }
            }
            return ret;
        }
    }
}
