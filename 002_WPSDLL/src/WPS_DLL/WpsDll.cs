using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using Bitmap = System.Drawing.Bitmap;
using Size = System.Drawing.Size;
namespace WPS_DLL
{
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class WpsDll
    {
        // ソケット通信部分を別メソッドにして使えるように Start
        #region SocketPart
        public class StateObject
        {
            public Socket workSocket = null;
            public const int BufferSize = 1024;
            public byte[] buffer = new byte[BufferSize];
            public StringBuilder sb = new StringBuilder();
        }
        static ManualResetEvent connectDone = new ManualResetEvent(false);
        static ManualResetEvent sendDone = new ManualResetEvent(false);
        static ManualResetEvent receiveDone = new ManualResetEvent(false);
        static String response = String.Empty;

        //サーバーにhtmlファイルの内容を送る（引数１：サーバーIP,　引数２：サーバーポート番号）
        public String StartClient(String ipaddress, int port, byte[] byteData)
        {
            response = String.Empty;
            connectDone.Reset();
            sendDone.Reset();
            receiveDone.Reset();
            try
            {
                IPEndPoint remoteEP = new IPEndPoint(IPAddress.Parse(ipaddress), port);
                Socket client = new Socket(IPAddress.Parse(ipaddress).AddressFamily,
                    SocketType.Stream, ProtocolType.Tcp);
                client.BeginConnect(remoteEP,
                    new AsyncCallback(ConnectCallback), client);
                connectDone.WaitOne();

                client.BeginSend(byteData, 0, byteData.Length, 0,
                   new AsyncCallback(SendCallback), client);
                sendDone.WaitOne();

                client.Shutdown(SocketShutdown.Both);
                client.Close();
            }
            catch (Exception ) { }
            return response;
        }

        //サーバーにhtmlファイルの内容を送る（引数１：サーバーIP,　引数２：サーバーポート番号）
        public String StartClientToSendFile(String ipaddress, int port, String fileName)
        {
            response = String.Empty;
            connectDone.Reset();
            sendDone.Reset();
            receiveDone.Reset();
            try
            {
                IPEndPoint remoteEP = new IPEndPoint(IPAddress.Parse(ipaddress), port);
                Socket client = new Socket(IPAddress.Parse(ipaddress).AddressFamily,
                    SocketType.Stream, ProtocolType.Tcp);
                client.BeginConnect(remoteEP,
                    new AsyncCallback(ConnectCallback), client);
                connectDone.WaitOne();

                using (BinaryReader fileStream = new BinaryReader(File.OpenRead(fileName)))
                {
                    byte[] data = new byte[client.SendBufferSize];
                    int size = 0;
                    while (fileStream.BaseStream.Position < fileStream.BaseStream.Length)
                    {
                        size = fileStream.BaseStream.Read(data, 0, data.Length);
                        client.Send(data, size, SocketFlags.Partial);
                    }
                }
                client.Shutdown(SocketShutdown.Both);
                client.Close();
            }
            catch (Exception ) { }
            return response;
        }

        //サーバーにhtmlファイルの内容を送信開始する（引数１：サーバーIP,　引数２：サーバーポート番号）
        //※*１：ファイルのデータを何回も呼び出す場合にはこちらを使用
        //※*２：戻り値はこの後の処理で使用するので、Socketをそのまま公開するのではなく、メソッドに組み込み、外部公開しない
        //※*３：ストリームで公開、使用後は自動破棄
        public static BinaryWriter StartClientForPartialDataSend(String ipaddress, int port)
        {
            response = String.Empty;
            connectDone.Reset();
            sendDone.Reset();
            receiveDone.Reset();
            BinaryWriter ret = null;
            try
            {
                IPEndPoint remoteEP = new IPEndPoint(IPAddress.Parse(ipaddress), port);
                TcpClient client = new TcpClient(remoteEP.Address.ToString(), remoteEP.Port);
                Stream stream = client.GetStream();
                stream.WriteTimeout = 1200000;
                ret = new BinaryWriter(stream);
            }
            catch (Exception ) { }
            return ret;
        }

        //※*１：ファイルのデータを何回も呼び出すのでこちらを使用
        public String SendClientForPartialData(Socket client, byte[] sendData)
        {
            response = String.Empty;
            try
            {
                int length = 0;

                for (int offset = 0; offset < sendData.Length; offset += length)
                {
                    length = Math.Min(sendData.Length - offset, client.SendBufferSize);
                    client.Send(sendData, offset, length, SocketFlags.Partial);
                }
            }
            catch (Exception ) { }
            return response;
        }

        //ファイルのデータを何回も呼び出して終了した後に呼び出す処理 
        public static String EndClientForPartialData(BinaryWriter binaryWriter)
        {
            binaryWriter.Flush();
            try
            {
                binaryWriter.Close();
                // Release the socket.
                binaryWriter = null;
            }
            catch (Exception ) { }
            return response;
        }

        //非同期で呼び出されるサーバに接続完了を知らせるコールバック
        private static void ConnectCallback(IAsyncResult ar)
        {
            try
            {
                // Retrieve the socket from the state object.
                Socket client = (Socket)ar.AsyncState;
                // Complete the connection.
                client.EndConnect(ar);
            }
            catch (Exception ) { }
            connectDone.Set();
        }

        //非同期で呼び出されるサーバにデータ送信を完了を知らせるコールバック
        private static void SendCallback(IAsyncResult ar)
        {
            try
            {
                // Retrieve the socket from the state object.
                Socket client = (Socket)ar.AsyncState;
                // Complete sending the data to the remote device.
                client.EndSend(ar);
                sendDone.Set();
            }
            catch (Exception ) { }
        }
        //非同期で呼び出されるサーバにデータ送信を完了を知らせるコールバック
        private static void SendFileCallback(IAsyncResult ar)
        {
            try
            {
                // Retrieve the socket from the state object.
                Socket client = (Socket)ar.AsyncState;
                // Complete sending the data to the remote device.
                client.EndSendFile(ar);
                // Signal that all bytes have been sent.
                sendDone.Set();
            }
            catch (Exception ) { }
        }

        // 受信する場合はこれ
        // Receive コールバック
        private static void ReceiveCallback(IAsyncResult ar)
        {
            try
            {
                // コールバックから Socket と StateObject オブジェクトを取り出す
                StateObject state = (StateObject)ar.AsyncState;
                Socket client = state.workSocket;
                int read = client.EndReceive(ar);
                if (read > 0)
                {
                    state.sb.Append(Encoding.ASCII.GetString(state.buffer, 0, read));
                    //再帰呼出
                    client.BeginReceive(state.buffer, 0, StateObject.BufferSize, 0,
                        new AsyncCallback(ReceiveCallback), state);
                }
                else
                {
                    if (state.sb.Length > 1)
                        response = state.sb.ToString();
                    //処理完了
                    receiveDone.Set();
                }
            }
            catch (Exception ) { }
        }
    #endregion
    // ソケット通信部分を別メソッドにして使えるように End

        private const string OutFile = "--output";
        private const string Abort = "--abort-notification-file";
        private const string PmAns = "--PMans";
        private const Int32 errorCode = -1;
        private const Int32 normalCode = 0;
        private const int orgFileHeadSize = 256;
        public static int nozzleCheckInterval = 2;
        public static int nozzleCheckWidth = 32;
        public static int nozzleCheckStep = 100;
        private static ulong bandTotalBit = 0;
        private static ulong passBandBit = 0;
        private static Dictionary<string, string> arguments = new Dictionary<string, string>();
        private static string baseDirectory="";
        private static string printerName = "";
        private static string vjDefault = "";
        private static int nozzleResolution = 0;
        private static int blankBand = 0;
        private static PassDivCond passDivConds = null;
        private static JobParameter parameter = null;
        private static RtlStreamHandler rtlFile = null;
        private static NamedPipeClientStream inPipe = null;
        private static NamedPipeClientStream outPipe = null;
        private static BinaryReader inStream = null;
        private static bool abortProcess = false;
        public static int ByteSearch2(byte[] src, byte[] pattern, int offset = 0)
        {
            if (offset > src.Length - pattern.Length)
                return -1;

            int maxFirstCharSlot = src.Length - pattern.Length + 1;
            for (int i = offset; i < maxFirstCharSlot; i++)
            {
                if (src[i] != pattern[0])
                    continue;

                int j;
                for (j = pattern.Length - 1; j >= 1 && src[i + j] == pattern[j]; j--)
                {
                }
                if (j == 0)
                    return i;
            }
            return -1;
        }
            /// <summary>
            /// byte pattern search
            /// </summary>
            /// <param name="haystack">search from</param>
            /// <param name="needle">search for</param>
        public static unsafe int ByteSearch(byte[] haystack, byte[] needle, long startOffset =0 )
        {
            fixed (byte* h = haystack) fixed (byte* n = needle)
            {
                for (byte* hNext = h + startOffset, hEnd = h + haystack.Length + 1 - needle.Length, nEnd = n + needle.Length; hNext < hEnd; hNext++)
                    for (byte* hInc = hNext, nInc = n; *nInc == *hInc; ++hInc)
                        if (++nInc == nEnd)
                            return (int)(hNext - h);
                return -1;
            }
        }
        /// <summary>
        /// pmCommand から任意のコマンドを抽出する
        /// </summary>
        /// <param name="pmCommand">対象文字列</param>
        /// <param name="pickCommand">取り出すコマンド文字列</param>
        /// <returns>取り出したコマンド、ない場合は""</returns>
        internal static string PickPmCommand(string pmCommand, string pickCommand)
        {
            String retval = "";
            int idx = 0;
            if ((idx = pmCommand.IndexOf(pickCommand)) >= 0)
            {
                int top = pmCommand.IndexOf(";", idx) + 1;
                if( top > idx)
                    retval = pmCommand.Substring(idx, top - idx);
            }
            return retval;
        }

        /// <summary>
        /// すでに登録されたPMコマンドがあった場合は変更する。
        /// </summary>
        /// <param name="pmCommands">先頭に追加したいPMコマンド</param>
        /// <param name="addCommand">元ファイルのＰＭコマンド</param>
        /// <param name="oldComHead">すでに存在するかもしれないPMコマンドのヘッダー</param>
        /// <returns>編集後のコマンド</returns>
        private static string ReplaceAddCommandTop(string pmCommand, string addCommand, string oldComHead = "")
        {
            string retval = pmCommand;
            if (addCommand == "" && oldComHead != "")
            {
                string pick = PickPmCommand(pmCommand, oldComHead);
                if (pick != "")
                    retval = pmCommand.Replace(pick, "");
            }
            else if( oldComHead == "" && pmCommand.IndexOf(addCommand) < 0 ||
                     oldComHead != "" && pmCommand.IndexOf(oldComHead) < 0 ) {
                int idx = pmCommand.IndexOf("*");
                int id = pmCommand.IndexOf("*ID");
                if ( id >= 0)
                    idx = pmCommand.IndexOf(';', id) + 1;
                //ID文字列とSize文字列と最後の終了条件文字列を除いた所から挿入する
                retval = pmCommand.Insert(idx, addCommand);
            }
            else if (oldComHead != "" && pmCommand.IndexOf(oldComHead) >= 0)
            {
                string pick = PickPmCommand(pmCommand, oldComHead);
                retval = pmCommand.Replace(pick, addCommand);
            }
            return retval;
        }

        private static string AddCommandEnd(string pmCommand, string addCommand)
        {
            int idx = pmCommand.IndexOf("*FF");
            return pmCommand.Insert(idx, addCommand);
        }
        
        /// <summary>
        /// 原反データをパスに分割してパイプへ出力する
        /// </summary>
        private static int StartConversion(JobParameter job, PassDivCond cond, string pmAns,
                                            RtlStreamHandler rtlFileHandler,
                                            PipeStream prnStream, PipeStream fileStream, 
                                            bool showProgress = false)
        {
            if (job.pmCommands.Length <= 0)
                return (int)WpsErrorCode.WPS_ERROR_CONVERSION;
            if (pmAns.Length <= 0)
                return (int)WpsErrorCode.WPS_ERROR_CONVERSION;
            cancelTransform = false;

            string pmCommands = job.pmCommands.Substring(0,8);
            if (job.modelID.Length > 0)
                pmCommands += "*ID" + job.modelID.Trim() + ";";
            //GA3以降ではset@OCによるオフセット変更が実装された
            //WPSの設定ファイルでは、256画素目(600dpiで約43mm)に設定していたため、
            //GA2以前で出力したものと記録位置がずれてしまう
            //@OC0,0,0,0;を加えて、オフセット修正量を0にする
            pmCommands += "*CM8;@OC0,0,0,0;";
            //800pix*8bit/xlで取得した実機解像度を利用する。
            string pickCommand = PickPmCommand(pmAns, "*HS");
            pmCommands += pickCommand;
            String[] param = pickCommand.Split(',');
            nozzleResolution = int.Parse(param[1].Substring(0, param[1].Length - 1));

            //パス幅を合わせる
            pickCommand = PickPmCommand(pmAns, "@PG");
            pmCommands += pickCommand;
            //ページ調整を合わせる
            pickCommand = PickPmCommand(pmAns, "*PC");
            pmCommands += pickCommand;
            //画像描画サイズを合わせる
            pmCommands += "*IP" + (cond.passCR / (cond.expandPass?2:1)).ToString() + "," 
                + job.bitPerPix.ToString() + ";";
            if (job.dotFamily != null)
                pmCommands += "*WF" + job.dotFamily.ToString() + ";";
            pmCommands += "*DN" + job.direction.ToString() + ";";
            //エフェクトコマンドを合わせる
            pmCommands += cond.optionPm;
            if (pmCommands[pmCommands.Length - 1] != ';')
                pmCommands += ";";
            //最後のファイルフッターを合わせる
            pmCommands += PickPmCommand(job.pmCommands, "*SF");
            pmCommands += "*FF0;";

            //PM設定に背景ドット出力はあるか？
            string pmAnsBd = PickPmCommand(pmAns, "@BD");
            if (pmAnsBd != "")
            {
                pmAnsBd = pmAnsBd.Trim(';');
                pmAnsBd = pmAnsBd.Replace("@BD", "");
                //perseconds からバンド数へ変換する
                cond.blankLines = int.Parse(pmAnsBd) * (nozzleResolution * cond.passPF) / cond.moeResolution;
            }
            else
            {
                cond.blankLines = 0;
                blankBand = 0;
            }

            headFeedQuant = (cond.totalNozzle + onePassAddFeed) * (cond.moeResolution / nozzleResolution);

            try
            {
                PipeStream outStream = fileStream;
                PipeStream outStream2 = prnStream;
                try
                {
                    //出力は記録幅より大きくはならない。
                    int useImageWidth = job.orgFileImageSize.Width > (cond.paperWidth / job.bitPerPix.Value) ?
                                        cond.paperWidth / job.bitPerPix.Value : job.orgFileImageSize.Width;
                    PassDivider passDivider = new PassDivider(cond,rtlFile.orgFileImageSize, job.bitPerPix.Value, nozzleResolution, useImageWidth, 
                                                            job.outColorMode.Value, job.planeSelection);

                    //最初の出力は、ここで取れる分だけだが、一度読んだ分は、記録位置とあわせて保存し、後段で再利用するのでファイルからは再度取得しない。
                    int findBand = passDivider.GetTotalPassHeight(0);
                    int estimatePass = passDivider.EstimateWholePass(rtlFile.orgFileImageSize.Height);

                    writeOutHeader(outStream, pmCommands, new Size(useImageWidth, rtlFile.orgFileImageSize.Height), job.bitPerPix.Value, job.outColorMode, 0);
                    writeOutHeader(outStream2, pmCommands, new Size(useImageWidth, rtlFile.orgFileImageSize.Height), job.bitPerPix.Value, job.outColorMode, 0);

                    List<List<byte[]>> fileData;
                    rtlFileHandler.GetPrnBandData(0, findBand, out fileData);
                    passDivider.UpdateImageHeight(rtlFileHandler.readingLine);
                    int pickLine = 0;
                    bool lastData = false;
                    int currentFeed;
                    int endLine = 0;
                    int nextPickHeight=0;
                    lastData = passDivider.ProceedPass(out currentFeed, out nextPickHeight, out endLine);

                    currentFeed = 0;
                    int passPickHeight = 0;
                    int passEndLine = 0;
                    int lastPassFeed = 0;
                    int estimateTotal = estimatePass;

                    //ダウンロードが終わったのでプログレスバーを進める
                    //上で取得した分はPassDivCondsに渡したのでそこからパスの本数がかかってくる、まだ予定させているだけなので半分から98%のどこか位置を予定させる。
                    //totalPassを超えて取得した場合は99%のまま
                    StatusReport(ReportStatus.Spool, 0);

                    for (int passTop = 0; passTop < cond.totalPass && !lastData; passTop++)
                    {
                        if (showProgress)
                            Console.Write((passTop+1).ToString() + "/" + estimateTotal.ToString() + "\r");
                        //0～totalPassまで 半分からスタートさせ最大98%まで
                        if (rtlFile.orgFileImageSize.Height > 0)
                            StatusReport(ReportStatus.Progress, passDivider.CurrentPass * 99 / estimateTotal + 1);
                        else
                            StatusReport(ReportStatus.Progress, -1);
                        if (cancelTransform)
                        {
                            rtlFileHandler.endPickPrnData();
                            throw new TaskCanceledException();
                        }

                        List<List<byte[]>> outData;
                        passDivider.GetPassData(fileData, pickLine, out outData, false);

                        writePassHeader(outStream, passDivider.CurrentPass - 1, cond.crOffsetTable[passDivider.FeedTableIndex], currentFeed);
                        writePassHeader(outStream2, passDivider.CurrentPass - 1, cond.crOffsetTable[passDivider.FeedTableIndex], currentFeed + headFeedQuant * onePassAddFlag);
                        writePlaneData(outStream, outData);
                        writePlaneData(outStream2, outData);

                        lastData = passDivider.ProceedPass(out currentFeed, out passPickHeight, out passEndLine);
                    }
                    pickLine = endLine + 1;
                    //データが少ない場合にメインループに入らなかったとき用の措置
                    //読み込んだ部分のバンド高さ
                    int readingPos = findBand;
                    int allCount = 0;
                    nextPickHeight = passPickHeight;
                    while (nextPickHeight < rtlFileHandler.readingLine)
                    {
                        if (rtlFile.orgFileImageSize.Height > 0)
                            StatusReport(ReportStatus.Progress, passDivider.CurrentPass * 99 / estimateTotal + 1);
                        else
                            StatusReport(ReportStatus.Progress, -1);
                        if (showProgress)
                            Console.Write((allCount + 1 + cond.totalPass).ToString() + "/" + estimateTotal.ToString() + "\r");
                        //ダウンロードが終わったのにプログレスバーが進んでいない場合行の変化でプログレスバーを進める
                        StatusReport(ReportStatus.Spool, nextPickHeight);
                        if (cancelTransform)
                        {
                            rtlFileHandler.endPickPrnData();
                            throw new TaskCanceledException();
                        }
                        List<List<byte[]>> fileData2;
                        int getBands;
                        if ((getBands = rtlFileHandler.GetPrnBandData(readingPos, passDivider.GetSimplePassHeight(passDivider.CurrentPass - 1, passDivider.CurrentPass - 1), out fileData2)) > 0)
                        {
                            passDivider.UpdateImageHeight(rtlFileHandler.readingLine);
                            for (int plane = 0; plane < fileData.Count(); plane++)
                                fileData[plane].AddRange(fileData2[plane]);
                            readingPos += getBands;
                        }
                        for (int plane = 0; plane < fileData.Count(); plane++)
                            fileData[plane].RemoveRange(0,
                                Math.Min(passDivider.GetSimplePassHeight(passDivider.CurrentPass - 1, passDivider.CurrentPass - 1), fileData[0].Count()));

                        List<List<byte[]>> outData;
                        passDivider.GetPassData(fileData, pickLine, out outData, false);
                        writePassHeader(outStream, passDivider.CurrentPass - 1, cond.crOffsetTable[passDivider.FeedTableIndex], currentFeed);
                        writePassHeader(outStream2, passDivider.CurrentPass - 1, cond.crOffsetTable[passDivider.FeedTableIndex], currentFeed + headFeedQuant * onePassAddFlag);
                        writePlaneData(outStream, outData);
                        writePlaneData(outStream2, outData);

                        lastData = passDivider.ProceedPass(out currentFeed, out nextPickHeight, out endLine);
                        if (lastData)
                            lastPassFeed = passDivider.GetFinalPF(blankBand / cond.passPF);
                        pickLine += passDivider.GetSimplePassHeight(passDivider.CurrentPass - 1, passDivider.CurrentPass - 1);
                    }

                    outLog(LogLevel.Trace, "Recieve complete ( " + rtlFile.readingLine.ToString() + "Line)\r");
                    int blankCount = 0;
                    while (nextPickHeight < rtlFileHandler.readingLine + cond.blankLines)
                    {
                        if (showProgress)
                            Console.Write((blankCount + estimateTotal + 1).ToString() + "/" + estimateTotal.ToString() + "\r");
                        passDivider.UpdateImageHeight(rtlFileHandler.readingLine + cond.blankLines);
                        if (cancelTransform)
                        {
                            rtlFileHandler.endPickPrnData();
                            throw new TaskCanceledException();
                        }
                        lastPassFeed -= currentFeed;
                        //GA2.22以降では背景の指定があるのでBlank String送出
                        List<List<byte[]>> outData;
                        passDivider.GetBlankPass(fileData,out outData);
                        writePassHeader(outStream, passDivider.CurrentPass - 1, cond.crOffsetTable[passDivider.FeedTableIndex], currentFeed);
                        writePassHeader(outStream2, passDivider.CurrentPass - 1, cond.crOffsetTable[passDivider.FeedTableIndex], currentFeed);
                        writePlaneData(outStream, outData);
                        writePlaneData(outStream2, outData);

                        int pLine = nextPickHeight;
                        passDivider.ProceedPass(out currentFeed, out nextPickHeight, out endLine);
                        pickLine += (nextPickHeight - pLine);
                    }
                    writeFinalize(outStream, currentFeed, lastPassFeed);
                    writeFinalize(outStream2, currentFeed, lastPassFeed);

                    rtlFileHandler.endPickPrnData();

                    outLog(LogLevel.Trace, "TotalSend Pass : " + passDivider.CurrentPass +"\r");
                }
                catch (TimeoutException toe)
                {
                    outLog(LogLevel.Trace, "StartConversion TIMEOUT : " + toe.Message + "\r\n");
                    StatusReport(ReportStatus.Error, (int)WpsErrorCode.WPS_ERROR_TIMEOUT);
                    return (int)WpsErrorCode.WPS_ERROR_TIMEOUT;
                }
                catch (TaskCanceledException )
                {
                    outLog(LogLevel.Trace, "StartConversion : terminate by function call\r\n");
                    return (int)WpsErrorCode.WPS_ERROR_CONVERSION_BREAK;
                }
                catch (IOException ioe)
                {
                    outLog(LogLevel.Trace, "StartConversion : terminate by abnormal pipe state\r\n" + ioe.Message);
                    return (int)WpsErrorCode.WPS_ERROR_PIPE;
                }
                catch (Exception e)
                {
                    outLog(LogLevel.Trace, "StartConversion : terminate by exception:" + e.Message + "\r\n");
                    return (int)WpsErrorCode.WPS_ERROR_CONVERSION;
                }
            }
            catch
            {
                return (int)WpsErrorCode.WPS_ERROR_CONVERSION;
            }
            return (int)WpsErrorCode.WPS_ERROR_NONE;
        }
        private static int StartNozzleCheck(JobParameter job, PassDivCond cond, string pmAns,
                                            PipeStream prnStream, PipeStream fileStream,
                                            bool showProgress = false)
        {
            if (job.pmCommands.Length <= 0)
                return (int)WpsErrorCode.WPS_ERROR_CONVERSION;
            if (pmAns.Length <= 0)
                return (int)WpsErrorCode.WPS_ERROR_CONVERSION;
            cancelTransform = false;

            string pmCommands = job.pmCommands.Substring(0, 8);
            if (job.modelID.Length > 0)
                pmCommands += "*ID" + job.modelID.Trim() + ";";
            //GA3以降ではset@OCによるオフセット変更が実装された
            //WPSの設定ファイルでは、256画素目(600dpiで約43mm)に設定していたため、
            //GA2以前で出力したものと記録位置がずれてしまう
            //@OC0,0,0,0;を加えて、オフセット修正量を0にする
            pmCommands += "*CM8;@OC0,0,0,0;";
            //800pix*8bit/xlで取得した実機解像度を利用する。
            string pickCommand = PickPmCommand(pmAns, "*HS");
            pmCommands += pickCommand;
            String[] param = pickCommand.Split(',');
            nozzleResolution = int.Parse(param[1].Substring(0, param[1].Length - 1));
            //パス幅を合わせる
            pickCommand = PickPmCommand(pmAns, "@PG");
            pmCommands += pickCommand;
            //ページ調整を合わせる
            pickCommand = PickPmCommand(pmAns, "*PC");
            pmCommands += pickCommand;
            //画像描画サイズを合わせる
            pmCommands += "*IP1," + job.bitPerPix.ToString() + ";";
            if (job.dotFamily != null)
                pmCommands += "*WF" + job.dotFamily.ToString() + ";";
            pmCommands += "*DN" + job.direction.ToString() + ";";
            //エフェクトコマンドを合わせる
            pmCommands += cond.optionPm;
            if (pmCommands[pmCommands.Length - 1] != ';')
                pmCommands += ";";
            //最後のファイルフッターを合わせる
            pmCommands += PickPmCommand(job.pmCommands, "*SF");
            pmCommands += "*FF0;";
            //PM設定に背景ドット出力はあるか？
            string pmAnsBd = PickPmCommand(pmAns, "@BD");
            if (pmAnsBd != "")
            {
                pmAnsBd = pmAnsBd.Trim(';');
                pmAnsBd = pmAnsBd.Replace("@BD", "");
                blankBand = int.Parse(pmAnsBd) * (nozzleResolution * cond.passPF) /
                    (nozzleResolution % 100 == 0 ? 7200 : 8640);
            }
            else
            {
                blankBand = 0;
            }
            headFeedQuant = (cond.totalNozzle + onePassAddFeed) *
                ((nozzleResolution % 100 == 0 ? 7200 : 8640) / nozzleResolution);
            try
            {
                PipeStream outStream = fileStream;
                PipeStream outStream2 = prnStream;
                try
                {
                    //出力は記録幅より大きくはならない。
                    int useImageWidth = job.orgFileImageSize.Width > (cond.paperWidth / job.bitPerPix.Value) ?
                                        cond.paperWidth / job.bitPerPix.Value : job.orgFileImageSize.Width;

                    //最初の出力は、ここで取れる分だけだが、一度読んだ分は、記録位置とあわせて保存し、後段で再利用するのでファイルからは再度取得しない。
                    int pass = nozzleCheckStep / nozzleCheckInterval * (cond.headPfOffset.Length + 1) + 1;
                    //素よみかデフォルト解像度基準で行数を作るかで変わる
                    int finalLine = pass * job.outColorMode.Value;
                    List<List<byte[]>> fileData = new List<List<byte[]>>();
                    int pickLine = 0;
                    bool lastData = false;
                    int nextPickHeight = cond.totalNozzle;
                    int passFeed = headFeedQuant;
                    int lastData2 = 0;
                    int feedRemain = 0;
                    int blankHeight = nozzleCheckStep / 11;

                    //バンドの切替と全体の枚数を把握するために、一回パターンを取得しておく
                    //パターンの取得
                    int comsLength = NozzleCheckPattern.commentSpace.Height;
                    StatusReport(ReportStatus.Spool, 0);
                    //一色目のパターン
                    Bitmap orgPattern = NozzleCheckPattern.MakeImage(cond.totalNozzle, job.outColorMode.Value, 0, nozzleCheckStep, nozzleCheckWidth);
                    // ヘッダを記録させるところではファイルの改行位置を利用しないので、変換後の高さがずれないように
                    // あらかじめ調整しておく
                    passFeed = comsLength * nozzleResolution /
                        (nozzleResolution % 100 == 0 ? 7200 : 8640);
                    writeOutHeader(outStream, pmCommands, new Size(useImageWidth, job.orgFileImageSize.Height), job.bitPerPix.Value, job.outColorMode, comsLength);
                    writeOutHeader(outStream2, pmCommands, new Size(useImageWidth, job.orgFileImageSize.Height), job.bitPerPix.Value, job.outColorMode, comsLength);
                    for (int pPass = 0; pPass < finalLine && !lastData; pPass++)
                    {
                        if (showProgress)
                            Console.Write((pPass + 1).ToString() + "/" + finalLine.ToString() + "\r");
                        if( job.orgFileImageSize.Height > 0)
                            StatusReport(ReportStatus.Progress, pPass * 99 / finalLine + 1);
                        else
                            StatusReport(ReportStatus.Progress, -1);
                        if (cancelTransform)
                        {
                            throw new TaskCanceledException();
                        }
                        List<List<byte[]>> outData = new List<List<byte[]>>();
                        int color = 0;
                        for ( color = 0; color < job.outColorMode; color++)
                        {
                            if (pPass == 0 && color == 0)
                                outData.Add(NozzleCheckPattern.BitmapToArray(orgPattern, false));
                            else if (pPass == 0 && color != 0)
                                outData.Add(NozzleCheckPattern.BitmapToArray(orgPattern, true));
                            else
                            {
                                //2色パターンは白黒の塗分けで両脇に塗色を変える
                                orgPattern = NozzleCheckPattern.MakeImage(cond.totalNozzle, job.outColorMode.Value, color + 1, nozzleCheckStep, nozzleCheckWidth);
                                if ((color + 1) % 4 == 2)
                                {
                                    NozzleCheckPattern.DrawOnePlane(ref orgPattern, -1, 0, cond.totalNozzle, job.outColorMode.Value, (color / 4) * 4 + 3, nozzleCheckStep, nozzleCheckWidth);
                                }
                                outData.Add(NozzleCheckPattern.BitmapToArray(orgPattern, false));
                            }
                        }
                        writePassHeader(outStream, pPass, 0, passFeed);
                        writePassHeader(outStream2, pPass, 0, passFeed + headFeedQuant * onePassAddFlag);
                        writePlaneData(outStream, outData);
                        writePlaneData(outStream2, outData);

                        if (pPass == 0)
                        {
                            passFeed = (MonospacedBitmapFont_9.GetDrawArea(1, blankHeight).Height + onePassAddFeed) * ((nozzleResolution % 100 == 0 ? 7200 : 8640) / nozzleResolution);
                            pickLine += MonospacedBitmapFont_9.GetDrawArea(1, blankHeight).Height;
                            lastData2 += MonospacedBitmapFont_9.GetDrawArea(1, blankHeight).Height;
                            nextPickHeight += MonospacedBitmapFont_9.GetDrawArea(1, blankHeight).Height;
                        }
                        else if (pPass % (nozzleCheckStep / nozzleCheckInterval) == 0 && cond.headPfOffset.Length != 0)
                        {
                            passFeed = (cond.headPfOffset[0] + onePassAddFeed) * ((nozzleResolution % 100 == 0 ? 7200 : 8640) / nozzleResolution);
                            pickLine += cond.headPfOffset[0];
                            lastData2 += cond.headPfOffset[0];
                            nextPickHeight += cond.headPfOffset[0];
                        }
                        else
                        {
                            passFeed = (nozzleCheckInterval + onePassAddFeed) * ((nozzleResolution % 100 == 0 ? 7200 : 8640) / nozzleResolution);
                            pickLine += nozzleCheckInterval;
                            lastData2 += nozzleCheckInterval;
                            nextPickHeight += nozzleCheckInterval;
                        }
                    }
                    pickLine = nextPickHeight + 1;
                    //背景塗
                    int pPass2 = 0;
                    lastData2 = 0;
                    outLog(LogLevel.Trace, "NozzleCheck Pattern complete ( " + finalLine.ToString() + "Line)\r");
                    while ( lastData2 < pickLine + blankBand)
                    {
                        if (showProgress)
                            Console.Write((pPass2 + finalLine + 1).ToString() + "/" + finalLine.ToString() + "\r");
                        if (cancelTransform)
                        {
                            throw new TaskCanceledException();
                        }
                        feedRemain -= passFeed;
                        List<List<byte[]>> outData = new List<List<byte[]>>();
                        for(int color = 0; color < job.outColorMode * (cond.twoMountCtrl ? 2 : 1); color++)
                            outData.Add(NozzleCheckPattern.BitmapToArray(orgPattern, true));
                        writePassHeader(outStream, finalLine + pPass2, 0, passFeed);
                        writePassHeader(outStream2, finalLine + pPass2, 0, passFeed);
                        writePlaneData(outStream, outData);
                        writePlaneData(outStream2, outData);

                        passFeed = cond.totalNozzle / 3 * ((nozzleResolution % 100 == 0 ? 7200 : 8640) / nozzleResolution);
                        lastData2 += cond.totalNozzle / 3;
                        nextPickHeight += (cond.totalNozzle / 3);
                    }
                    writeFinalize(outStream, passFeed, feedRemain);
                    writeFinalize(outStream2, passFeed, feedRemain);
                    outLog(LogLevel.Trace, "TotalSend Pass : " + (finalLine + pPass2) + "\r");
                }
                catch (TimeoutException toe)
                {
                    outLog(LogLevel.Trace, "StartConversion TIMEOUT : " + toe.Message + "\r\n");
                    StatusReport(ReportStatus.Error, (int)WpsErrorCode.WPS_ERROR_TIMEOUT);
                    return (int)WpsErrorCode.WPS_ERROR_TIMEOUT;
                }
                catch (TaskCanceledException )
                {
                    outLog(LogLevel.Trace, "StartConversion : terminate by function call\r\n");
                    return (int)WpsErrorCode.WPS_ERROR_CONVERSION_BREAK;
                }
                catch (IOException ioe)
                {
                    outLog(LogLevel.Trace, "StartConversion : terminate by abnormal pipe state\r\n" + ioe.Message);
                    return (int)WpsErrorCode.WPS_ERROR_PIPE;
                }
                catch (Exception e)
                {
                    outLog(LogLevel.Trace, "StartConversion : terminate by exception:" + e.Message + "\r\n");
                    return (int)WpsErrorCode.WPS_ERROR_CONVERSION;
                }
            }
            catch
            {
                return (int)WpsErrorCode.WPS_ERROR_CONVERSION;
            }
            return (int)WpsErrorCode.WPS_ERROR_NONE;
        }
        private static int StartNozzleCheck2(JobParameter job, PassDivCond cond, string pmAns,
                                            PipeStream prnStream, PipeStream fileStream, 
                                            bool showProgress = false)
        {
            if (job.pmCommands.Length <= 0)
                return (int)WpsErrorCode.WPS_ERROR_CONVERSION;
            if (pmAns.Length <= 0)
                return (int)WpsErrorCode.WPS_ERROR_CONVERSION;
            cancelTransform = false;

            string pmCommands = job.pmCommands.Substring(0, 8);
            if (job.modelID.Length > 0)
                pmCommands += "*ID" + job.modelID.Trim() + ";";
            //GA3以降ではset@OCによるオフセット変更が実装された
            //WPSの設定ファイルでは、256画素目(600dpiで約43mm)に設定していたため、
            //GA2以前で出力したものと記録位置がずれてしまう
            //@OC0,0,0,0;を加えて、オフセット修正量を0にする
            pmCommands += "*CM8;@OC0,0,0,0;";
            //800pix*8bit/xlで取得した実機解像度を利用する。
            string pickCommand = PickPmCommand(pmAns, "*HS");
            pmCommands += pickCommand;
            String[] param = pickCommand.Split(',');
            nozzleResolution = int.Parse(param[1].Substring(0, param[1].Length - 1));
            //パス幅を合わせる
            pickCommand = PickPmCommand(pmAns, "@PG");
            pmCommands += pickCommand;
            //ページ調整を合わせる
            pickCommand = PickPmCommand(pmAns, "*PC");
            pmCommands += pickCommand;
            //画像描画サイズを合わせる
            pmCommands += "*IP1," + job.bitPerPix.ToString() + ";";
            if (job.dotFamily != null)
                pmCommands += "*WF" + job.dotFamily.ToString() + ";";
            pmCommands += "*DN" + job.direction.ToString() + ";";
            //エフェクトコマンドを合わせる
            pmCommands += cond.optionPm;
            if (pmCommands[pmCommands.Length - 1] != ';')
                pmCommands += ";";
            //最後のファイルフッターを合わせる
            pmCommands += PickPmCommand(job.pmCommands, "*SF");
            pmCommands += "*FF0;";
            //PM設定に背景ドット出力はあるか？
            string pmAnsBd = PickPmCommand(pmAns, "@BD");
            if (pmAnsBd != "")
            {
                pmAnsBd = pmAnsBd.Trim(';');
                pmAnsBd = pmAnsBd.Replace("@BD", "");
                blankBand = int.Parse(pmAnsBd) * (nozzleResolution * cond.passPF) /
                    (nozzleResolution % 100 == 0 ? 7200 : 8640);
            }
            else
            {
                blankBand = 0;
            }
            headFeedQuant = (cond.totalNozzle + onePassAddFeed) *
                ((nozzleResolution % 100 == 0 ? 7200 : 8640) / nozzleResolution);
            try
            {
                PipeStream outStream = fileStream;
                PipeStream outStream2 = prnStream;
                try
                {
                    //出力は記録幅より大きくはならない。
                    int useImageWidth = job.orgFileImageSize.Width > (cond.paperWidth / job.bitPerPix.Value) ?
                                        cond.paperWidth / job.bitPerPix.Value : job.orgFileImageSize.Width;

                    int divHeight = 11;
                    int finalLine = divHeight * (int)job.outColorMode / 2; //素よみかデフォルト解像度基準で行数を作るかで変わる
                    List<List<byte[]>> prnData = new List<List<byte[]>>();
                    int pickLine = 0;
                    bool lastData = false;
                    int currentLine = cond.totalNozzle;
                    int passFeed = headFeedQuant;
                    int lastData2 = 0;
                    int feedRemain = 0;

                    //バンドの切替と全体の枚数を把握するために、一回パターンを取得しておく
                    //パターンの取得
                    int comsLength = NozzleCheckPattern.commentSpace.Height;
                    StatusReport(ReportStatus.Spool, 0);
                    Bitmap orgPattern = NozzleCheckPattern.MakeImage(cond.totalNozzle, 2, 0, nozzleCheckStep, nozzleCheckWidth);
                    // ヘッダを記録させるところではファイルの改行位置を利用しないので、変換後の高さがずれないように
                    // あらかじめ調整しておく
                    List<byte[]> orgImg = NozzleCheckPattern.BitmapToArray(orgPattern, false);
                    Bitmap orgPattern2Color = NozzleCheckPattern.MakeImage(cond.totalNozzle, 2, 1, nozzleCheckStep, nozzleCheckWidth);
                    List<byte[]> orgImg2Color = NozzleCheckPattern.BitmapToArray(orgPattern2Color, false);
                    Bitmap orgPattern3Color = NozzleCheckPattern.MakeImage(cond.totalNozzle, 2, 2, nozzleCheckStep, nozzleCheckWidth);
                    List<byte[]> orgImg3Color = NozzleCheckPattern.BitmapToArray(orgPattern3Color, false);
                    NozzleCheckPattern.DrawNumber(ref orgPattern2Color, 0, 0, cond.totalNozzle, nozzleCheckStep, nozzleCheckWidth, 0);
                    List<byte[]> orgImg2Color2 = NozzleCheckPattern.BitmapToArray(orgPattern2Color, false);
                    NozzleCheckPattern.DrawNumber(ref orgPattern3Color, 0, 0, cond.totalNozzle, nozzleCheckStep, nozzleCheckWidth, 1);
                    List<byte[]> orgImg3Color3 = NozzleCheckPattern.BitmapToArray(orgPattern3Color, false);
                    List<byte[]> orgImg2Color3 = NozzleCheckPattern.BitmapToArray(orgPattern2Color, true);
                    passFeed = NozzleCheckPattern.commentSpace.Height * nozzleResolution /
                        (nozzleResolution % 100 == 0 ? 7200 : 8640);
                    writeOutHeader(outStream, pmCommands, new Size(useImageWidth, job.orgFileImageSize.Height), job.bitPerPix.Value, job.outColorMode, comsLength);
                    writeOutHeader(outStream2, pmCommands, new Size(useImageWidth, job.orgFileImageSize.Height), job.bitPerPix.Value, job.outColorMode, comsLength);
                    passFeed = 0;
                    int blankHeight = nozzleCheckStep / 11;
                    for (int color = 0; color < job.outColorMode && !lastData; color += 2)
                        for (int pPass = 0; pPass < divHeight; pPass++)
                        {
                            if (showProgress)
                                Console.Write((color * divHeight + pPass + 1).ToString() +
                                            "/" + (finalLine).ToString() + "\r");
                            if (job.orgFileImageSize.Height > 0)
                                StatusReport(ReportStatus.Progress, (color / 2 * divHeight + pPass) * 99 / finalLine + 1);
                            else
                                StatusReport(ReportStatus.Progress, -1);
                            if (cancelTransform)
                            {
                                throw new TaskCanceledException();
                            }
                            List<List<byte[]>> outData = new List<List<byte[]>>();
                            for (int insColor = 0; insColor < job.outColorMode; insColor++)
                            {
                                if (pPass == 0)
                                    if (insColor % 4 == 0 && insColor / 4 == color / 4)
                                        outData.Add(orgImg);
                                    else
                                        outData.Add(orgImg2Color3);
                                else if (insColor == color)
                                    if (pPass == 1)
                                        outData.Add(orgImg2Color2);
                                    else
                                        outData.Add(orgImg2Color);
                                else
                                    if ((color / 4 == insColor / 4) && ((color + 1) % 4 == 0) && ((insColor + 1) % 4 == 2))
                                        if (pPass == 1)
                                            outData.Add(orgImg2Color2);
                                        else
                                            outData.Add(orgImg2Color);
                                    else if ((insColor - 1) == color)
                                        if (pPass == 1)
                                            outData.Add(orgImg3Color3);
                                        else
                                            outData.Add(orgImg3Color);
                                    else if ((color / 4 == insColor / 4) && ((color + 1 + 1) % 4 == 0) && ((insColor + 1) % 4 == 2))
                                        if (pPass == 1)
                                            outData.Add(orgImg3Color3);
                                        else
                                            outData.Add(orgImg3Color);
                                    else
                                        outData.Add(orgImg2Color3);
                            }
                            writePassHeader(outStream, pPass + color * divHeight / 2, 0, passFeed);
                            writePassHeader(outStream2, pPass + color * divHeight / 2, 0, passFeed + headFeedQuant * onePassAddFlag);
                            writePlaneData(outStream, outData);
                            writePlaneData(outStream2, outData);

                            if (pPass == divHeight - 1)
                            {
                                passFeed = (NozzleCheckPattern.commentSpace.Height + onePassAddFeed) * ((nozzleResolution % 100 == 0 ? 7200 : 8640) / nozzleResolution);
                                currentLine += NozzleCheckPattern.commentSpace.Height;
                                lastData2 += NozzleCheckPattern.commentSpace.Height;
                                pickLine += NozzleCheckPattern.commentSpace.Height;

                                if (cond.headPfOffset.Length != 0 && color == 2)
                                {
                                    passFeed += cond.headPfOffset[0] * ((nozzleResolution % 100 == 0 ? 7200 : 8640) / nozzleResolution);
                                    currentLine += cond.headPfOffset[0];
                                    lastData2 += cond.headPfOffset[0];
                                    pickLine += cond.headPfOffset[0];
                                }
                            }
                            else if (pPass == 0)
                            {
                                passFeed = (cond.totalNozzle + onePassAddFeed) * ((nozzleResolution % 100 == 0 ? 7200 : 8640) / nozzleResolution);
                                currentLine += cond.totalNozzle;
                                lastData2 += cond.totalNozzle;
                                pickLine += cond.totalNozzle;
                            }
                            else
                            {
                                passFeed = (nozzleCheckInterval + onePassAddFeed) * ((nozzleResolution % 100 == 0 ? 7200 : 8640) / nozzleResolution);
                                currentLine += nozzleCheckInterval;
                                lastData2 += nozzleCheckInterval;
                                pickLine += nozzleCheckInterval;
                            }
                        }
                    pickLine = currentLine + 1;
                    //背景塗
                    int pPass2 = 0;
                    outLog(LogLevel.Trace, "NozzleCheck Pattern complete ( " + finalLine.ToString() + "Line)\r");
                    while (blankBand > 0 && lastData2 < pickLine + blankBand)
                    {
                        if (showProgress)
                            Console.Write((pPass2 + finalLine + 1).ToString() + "/" + (finalLine).ToString() +"\r");
                        if (cancelTransform)
                        {
                            throw new TaskCanceledException();
                        }
                        feedRemain -= passFeed;
                        List<List<byte[]>> outData = new List<List<byte[]>>();
                        for (int color = 0; color < job.outColorMode; color++)
                            outData.Add(NozzleCheckPattern.BitmapToArray(orgPattern, true));
                        writePassHeader(outStream, pPass2 + finalLine, 0, passFeed);
                        writePassHeader(outStream2, pPass2 + finalLine, 0, passFeed);
                        writePlaneData(outStream, outData);
                        writePlaneData(outStream2, outData);

                        passFeed = (cond.totalNozzle / 3) * ((nozzleResolution % 100 == 0 ? 7200 : 8640) / nozzleResolution);
                        lastData2 += cond.totalNozzle / 3;
                        currentLine += (cond.totalNozzle / 3);
                    }
                    writeFinalize(outStream, passFeed, feedRemain);
                    writeFinalize(outStream2, passFeed, feedRemain);
                    outLog(LogLevel.Trace, "TotalSend Pass : " + (finalLine + pPass2) + "\r");
                }
                catch (TimeoutException toe)
                {
                    outLog(LogLevel.Trace, "StartConversion TIMEOUT : " + toe.Message + "\r\n");
                    StatusReport(ReportStatus.Error, (int)WpsErrorCode.WPS_ERROR_TIMEOUT);
                    return (int)WpsErrorCode.WPS_ERROR_TIMEOUT;
                }
                catch (TaskCanceledException )
                {
                    outLog(LogLevel.Trace, "StartConversion : terminate by function call\r\n");
                    return (int)WpsErrorCode.WPS_ERROR_CONVERSION_BREAK;
                }
                catch (IOException ioe)
                {
                    outLog(LogLevel.Trace, "StartConversion : terminate by abnormal pipe state\r\n" + ioe.Message);
                    return (int)WpsErrorCode.WPS_ERROR_PIPE;
                }
                catch (Exception e)
                {
                    outLog(LogLevel.Trace, "StartConversion : terminate by exception:" + e.Message + "\r\n");
                    return (int)WpsErrorCode.WPS_ERROR_CONVERSION;
                }
            }
            catch
            {
                return (int)WpsErrorCode.WPS_ERROR_CONVERSION;
            }
            return (int)WpsErrorCode.WPS_ERROR_NONE;
        }
        private static void PipeWriter(PipeStream outStream, byte[] data)
        {
            outStream.Write(data, 0, data.Length);
            outStream.Flush();
        }
        private static void writeOutHeader(PipeStream outWriter, string pmCommands, Size imageSize, int bitPerPix, int? simpleColorMode, int feedDot)
        {
            if (outWriter == null)
                return;

            //lenでなくPMコマンドなことに注意
            PipeWriter(outWriter, new byte[] { 0x07 });
            PipeWriter(outWriter, Encoding.ASCII.GetBytes(pmCommands));
            //基本のUELコマンドを送る
            PipeWriter(outWriter, Encoding.ASCII.GetBytes("\x1b%B0P"));
            //画像幅を送る
            ulong size = (ulong)imageSize.Width * (ulong)bitPerPix;
            size = size % 64 > 0 ? (size + 64 - 1) / 64 * 64 : size;
            bandTotalBit = size;
            string cmd = "\x1b*r" + ((ulong)imageSize.Width * (ulong)bitPerPix).ToString() + "S";
            if (imageSize.Height > 0)
                cmd += "\x1b*r" + (imageSize.Height).ToString() + "T";
            PipeWriter(outWriter, Encoding.ASCII.GetBytes(cmd));
            //バンドのサイズを送る
            int actualDivide = passDivConds.passCR / (passDivConds.expandPass ? 2 : 1); //変倍時は２バンドあたり１行計算済み
            passBandBit = size / ((ulong)actualDivide );
            cmd = "\x1b*h" + (size / ((ulong)actualDivide )).ToString() + "S";
            PipeWriter(outWriter, Encoding.ASCII.GetBytes(cmd));
            //-1 指定で実際に割り当てられたプレーン数を送る
            //undefined の場合 ignore、2色マウントの場合は倍に調整してある。
            cmd = "\x1b*r-" + simpleColorMode.ToString() + "U";
            PipeWriter(outWriter, Encoding.ASCII.GetBytes(cmd));
            //印刷モードを送る
            PipeWriter(outWriter, Encoding.ASCII.GetBytes("\x1b*r0P"));
            //改行を送る
            PipeWriter(outWriter, Encoding.ASCII.GetBytes("\x1b*h" + feedDot.ToString() + "F"));
            //OC 設定で調整
            PipeWriter(outWriter, Encoding.ASCII.GetBytes("\x1b*p0P" + "\x1b*p1Y"));
            //CR方向の記録開始距離を送る
            PipeWriter(outWriter, Encoding.ASCII.GetBytes("\x1b*h" + 4746 + "P"));
        }
        private static void writePassHeader(PipeStream outWriter, int passNum, int offsetCR, int paperFeed = 0)
        {
            if (outWriter == null)
                return;
            //PFを送る
            if (paperFeed != 0)
            {
                string cmd = "\x1b*h" + paperFeed.ToString() + "P";
                PipeWriter(outWriter, Encoding.ASCII.GetBytes(cmd));
            }
            //ここでパスを送る　パスが１０００を超えると下位１桁目が同じでないとエラーが出るので、100のバンドのパスを戻して１からとする。
            string pass = "\x1b*p-" + ((passNum % 130000) + 1).ToString() + "P";
            PipeWriter(outWriter, Encoding.ASCII.GetBytes(pass));
            //ここでCR記録開始を送る
            string cr = "\x1b*h" + offsetCR.ToString() + "I";
            PipeWriter(outWriter, Encoding.ASCII.GetBytes(cr));
        }

        private static void writePlaneHeader(PipeStream outWriter, int planeNum)
        {
            if (outWriter == null)
                return;
            //圧縮モードの指定 非圧縮を送る
            string cmd = "\x1b*b0M";
            PipeWriter(outWriter, Encoding.ASCII.GetBytes(cmd));
            //カラープレーン指定を送る
            cmd = "\x1b*b" + (planeNum).ToString() + "P";
            PipeWriter(outWriter, Encoding.ASCII.GetBytes(cmd));
            //ヘッドのバンド開始行を送る、とりあえず入力データにあわせる
            cmd = "\x1b*h0T";
            //ヘッドのバンド終了行を送る、とりあえず入力データにあわせる
            cmd += "\x1b*h0B";
            PipeWriter(outWriter, Encoding.ASCII.GetBytes(cmd));
        }
        private static void writeHeadBandImage(PipeStream outWriter, List<byte[]> bandData)
        {
            if (outWriter == null)
                return;
            foreach (byte[] arry in bandData)
            {
                //バンドレングスを送る
                string bLen = "\x1b*b" + (arry.Length).ToString() + "V";
                PipeWriter(outWriter, Encoding.ASCII.GetBytes(bLen));
                //ここでバンドを送る
                if (arry.Length != 0)
                    PipeWriter(outWriter, arry);
            }
        }
        private static void writePlaneData(PipeStream outWriter, List<List<byte[]>> planeData)
        {
            if (outWriter == null)
                return;
            int plane = 0;
            foreach (var data in planeData)
            {
                writePlaneHeader(outWriter, plane++);
                writeHeadBandImage(outWriter, data);
            }
        }
        private static void writeFinalize(PipeStream outWriter, int paperFeed = 0, int lastPassFeed = 0)
        {
            if (outWriter == null)
                return;
            //紙送量を送る
            string cmd = "\x1b*h" + paperFeed.ToString() + "P";
            PipeWriter(outWriter, Encoding.ASCII.GetBytes(cmd));
            //最後の紙送りを送る
            string pf = "\x1b*h" + lastPassFeed.ToString() + "F";
            PipeWriter(outWriter, Encoding.ASCII.GetBytes(pf));
            //終了用のコマンドを送る
            string end = "\x1b*rC"; //ラスターエスケープコマンドを終了させる。これまでの圧縮モードもリセット
            PipeWriter(outWriter, Encoding.ASCII.GetBytes(end));
            end = "\u001bE";
            PipeWriter(outWriter, Encoding.ASCII.GetBytes(end));
            outWriter.Flush();
        }
        private static void writeCancel(PipeStream outWriter)
        {
            if (outWriter == null)
                return;
            //終了用のコマンドを送る
            string cancel = "\x1b*E1E"; //キャンセルコマンド
            PipeWriter(outWriter, Encoding.ASCII.GetBytes(cancel));
            outWriter.Flush();
        }
        private static int checkCommandOptions(String[] args, ref Dictionary<string, string> commandOptions)
        {
            int errorCode = -2;
            commandOptions.Clear();
            List<string> optionalCommand = new List<string>();
            List<string[]> optionalComplete = new List<string[]>();

            //既知オプションと追加オプションを整理　起動時なので個数チェックは行わない
            //決められた文字以外でオプションを開始し、この関数以外の命令が来た場合は次のオプションをさがすのみ
            //--の形をしたオプション以外は現在全く使用しないが、のちに追加された時用に追加
            List<string> knownCommands = new List<string>() { "--model", "--settings-file", "--progress-lines", Abort, "--ngNozzle", OutFile, "--onePass", PmAns, "--planeSelection" };
            commandOptions.Clear();
            for (int param = 0; param < args.Length; param++)
            {
                string[] keyValue = args[param].Split('=');
                if (keyValue.Length > 2)
                    return errorCode;
                if (!commandOptions.ContainsKey(keyValue[0]) && knownCommands.Contains(keyValue[0]))
                {
                    if (optionalCommand.Contains(keyValue[0]))
                        optionalCommand.Remove(keyValue[0]);
                    if (keyValue.Length > 1)
                        commandOptions.Add(keyValue[0], keyValue[1]);
                    else
                        commandOptions.Add(keyValue[0], "");
                    errorCode--;
                }
                else if (commandOptions.ContainsKey(keyValue[0]) && knownCommands.Contains(keyValue[0]))
                    commandOptions[keyValue[0]] = keyValue.Length > 1 ? keyValue[1] : "";
            }
            if (optionalCommand.Count == 0 && optionalComplete.Count == 0)
                errorCode *= -1;
            else
            {
                int diff = 0;
                int current = 1;
                foreach (var oc in optionalComplete)
                {
                    diff = 0;
                    foreach (string option in oc)
                        if (!optionalCommand.Contains(option))
                            diff++;
                    current *= diff;
                }
                if( current == 1 )
                    errorCode *= -1;
            }
            return errorCode;
        }
        
        private static WpsErrorCode preparePassDivCond(JobParameter job, ref PassDivCond passDiv)
        {
            WpsErrorCode retval = 0;
            string configFile = Path.Combine(baseDirectory, printerName + ".ZIP");
            if (!File.Exists(configFile))
            {
                outLog(LogLevel.Trace, "No Setting File Found. " + configFile);
                return WpsErrorCode.WPS_ERROR_CONFIGFILE;
            }
            try
            {
                PassDivCondXml[] pdcX = PassDivCondXml.LoadFromZipFile(configFile);
                passDiv = null;
                for (int i = 0; i < pdcX.Length; i++)
                {
                    if (job.printQuality == pdcX[i].pq)
                    {
                        passDiv = pdcX[i].toPassDivCond();
                        break;
                    }
                }
                if (passDiv == null)
                {
                    outLog(LogLevel.Trace, "No suitable PQ Found. PQ[" + job.printQuality + "]  Printer[" + printerName + "]");
                    return WpsErrorCode.WPS_ERROR_NOPQ;
                }
            }
            catch {
                retval = WpsErrorCode.WPS_ERROR_CONFIGFILE;
            }
            return retval;
        }

        private static string MakePMcomString(JobParameter job, PassDivCond cond)
        {
            //初期化のときは指定しない
            int estimatePass = cond.EstimateWholePass(job.orgFileImageSize.Height);

            string cmds = job.pmCommands ?? "";
            //バンド送りは変えないため
            cmds = ReplaceAddCommandTop(cmds, "", "*PQ");
            //インクとエフェクトは送る事自体を抑制する。
            cmds = ReplaceAddCommandTop(cmds, "", "*EF");
            //他はすべて変倍を判別して使われるため、ここで強制的に指定
            //ヘッド面のPM調整データ　記録ジェットの送りを同じとしても補正方向成分に影響が出ること、600dpi以外だと*HS以前に値を送らないと補正されないので
            //ここで移動して再指定する
            cmds = ReplaceAddCommandTop(cmds, cond.headPm, "");
            cmds = ReplaceAddCommandTop(cmds, "*IP" + (cond.passCR / (cond.expandPass ? 2 : 1) *
                                        (cond.headCrOffset.Length + 1)).ToString() + ","
                                        + parameter.dotSize.ToString() + ";", "*IP");
            cmds = ReplaceAddCommandTop(cmds, "*EF1;", "*EF");
            if (estimatePass >= 0 )
                cmds = ReplaceAddCommandTop(cmds, "*TP" + estimatePass.ToString() + ";","");

            int lastFeed = 0;
            for (int p = 0; p < passDivConds.passPF * passDivConds.passCR; p++)
                lastFeed += passDivConds.feedTable[passDivConds.feedTable.Length - 1 - p];
            lastFeed /= (passDivConds.passPF * passDivConds.passCR);
            lastFeed = lastFeed * passDivConds.moeResolution / (passDivConds.passPF * passDivConds.nozzleResolution);
            cmds = AddCommandEnd(cmds, "*AF"+lastFeed.ToString()+";");
            cmds = AddCommandEnd(cmds, cond.optionPm);
            cmds = AddCommandEnd(cmds, "*SD" + parameter.orgFileImageSize.Width * parameter.bitPerPix + "," + parameter.orgFileImageSize.Height.ToString() + ";");
            return cmds;
        }

        private static string IntPtr2String(IntPtr stringPtr, int length)
        {
            String retval = "";
            if (length > 0)
            {
                byte[] header = new byte[length];
                Marshal.Copy(stringPtr, header, 0, header.Length);
                retval = Encoding.ASCII.GetString(header);
            }
            return retval;
        }

        /// <summary>
        /// pmAns文字列を解析して使用できる条件であることを確認する
        /// </summary>
        /// <param name="pmAns">pmAns文字列</param>
        /// <param name="cond">使用するノズル数</param>
        /// <returns>処理結果</returns>
        private static WpsErrorCode checkPmAns(string pmAns, ref PassDivCond cond)
        {
            WpsErrorCode retval = WpsErrorCode.WPS_ERROR_NONE;
            string pickCommand = PickPmCommand(pmAns, "CM8");
            if (pickCommand == "")
                return WpsErrorCode.WPS_ERROR_PRINTER;
            pickCommand = PickPmCommand(pmAns, "HS");
            if (pickCommand == "")
                return WpsErrorCode.WPS_ERROR_PRINTER;
            String[] pick = pickCommand.Replace(";", "").Replace("HS", "").Split(',');
            if (pick.Length == 2)
            {
                int pickneednum = int.Parse(pick[0]);
                int pickresolution = int.Parse(pick[1]);
                if (cond.totalNozzle != pickneednum)
                    return WpsErrorCode.WPS_ERROR_PRINTER;
                cond.nozzleResolution = pickresolution;
            }
            else
                return WpsErrorCode.WPS_ERROR_PRINTER;
            cond.paperWidth = 0;
            pickCommand = PickPmCommand(pmAns, "PG");
            if (pickCommand == "")
                return WpsErrorCode.WPS_ERROR_PRINTER;
            pickCommand = pickCommand.Replace(";", "").Replace("PG", "");
            int acceptWidth;
            if (int.TryParse(pickCommand, out acceptWidth))
                cond.paperWidth = acceptWidth;
            else
                return WpsErrorCode.WPS_ERROR_PRINTER;
            return retval;
        }
        /// <summary>
		/// パイプを開く
		/// </summary>
		/// <param name="pipeName">パイプ名</param>
		/// <param name="isOut">パイプ
		/// の方向 true -> 出力</param>
		private static WpsErrorCode OpenPipe(string pipeName, bool isOut)
		{
			WpsErrorCode retval = WpsErrorCode.WPS_ERROR_NONE;
            string[] pipeArray = pipeName.Split(new string[] { "\\" }, StringSplitOptions.RemoveEmptyEntries);

			if (isOut)
			{
                outPipe = new NamedPipeClientStream(pipeArray[0], pipeArray[2], PipeDirection.Out);
                outPipe.ConnectAsync().Wait();
                if(!outPipe.IsConnected)
                    retval = WpsErrorCode.WPS_ERROR_PIPE;
			}
			else
			{
                inPipe = new NamedPipeClientStream(pipeArray[0], pipeArray[2], PipeDirection.In);
                inPipe.Connect(10000);
                if (!inPipe.IsConnected)
                    retval = WpsErrorCode.WPS_ERROR_PIPE;
                else
                    inStream = new BinaryReader(inPipe);
            }
            return retval;
        }

        // abort-file の判定を起動時に監視 onePass-file の判定を PMANS 受領時に判定
        private static void abortProgram()
        {
        }
        // abortとonePassがFileCreate,Changed,Deleteで発動、abortの監視はWpsOptionSettingsが--abort-notification-fileを受けたときに設定する
        private static void watcher_Changed(Object source, FileSystemEventArgs e)
        {
            switch (e.ChangeType)
            {
                case WatcherChangeTypes.Changed:
                cancelTransform = abortProcess = true;
                break;
                case WatcherChangeTypes.Created:
                    cancelTransform = abortProcess = true;
                    break;
                default:
                    break;
            }
        }
        private static FileSystemWatcher watcher = null;
        // onePassを監視するファイルを指定
        private static FileSystemWatcher onePassWatcher = null;
        private static bool onePassEnable = false; //ターゲットが監視できるなら
        private static int onePassAddFlag = 0;
        private static int headFeedQuant = 0;
        private static int onePassAddFeed = 0;
        // Windows から渡される本来のファイルのヘッダ内容
        private static byte[] orgFileHeader = new byte[orgFileHeadSize];

        // ファイルのアクティビティの監視設定 変更があった場合に
        private static void setDirectoryWatcher(Dictionary<string, string> arguments)
        {
            if (watcher != null)
                return;
            watcher = new FileSystemWatcher();
            watcher.Path = Path.GetDirectoryName(arguments[Abort]);
            // 変化する要素の設定.
            watcher.NotifyFilter = NotifyFilters.LastAccess | NotifyFilters.LastWrite
                | NotifyFilters.FileName | NotifyFilters.DirectoryName;
            watcher.Filter = Path.GetFileName(arguments[Abort]);

            watcher.Changed += new FileSystemEventHandler(watcher_Changed);
            watcher.Created += new FileSystemEventHandler(watcher_Changed);
            watcher.Deleted += new FileSystemEventHandler(watcher_Changed);

            watcher.EnableRaisingEvents = true;

            if(onePassWatcher != null)
            {
                if (!onePassEnable)
                    onePassWatcher.EnableRaisingEvents = false;
                return;
            }

            if (!onePassEnable)
                return;

            onePassWatcher = new FileSystemWatcher();
            onePassWatcher.Path = Path.GetDirectoryName(arguments[Abort]);
            onePassWatcher.NotifyFilter = NotifyFilters.LastAccess | NotifyFilters.LastWrite
                | NotifyFilters.FileName | NotifyFilters.DirectoryName;
            onePassWatcher.Filter = Path.GetFileName("onePass");

            onePassWatcher.Created += new FileSystemEventHandler(onePassWatcher_Changed);
            onePassWatcher.Deleted += new FileSystemEventHandler(onePassWatcher_Changed);

            onePassWatcher.EnableRaisingEvents = true;
            if (File.Exists(Path.Combine(Path.GetDirectoryName(arguments[Abort]), "onePass")))
                onePassAddFlag = 1;
        }

        private static void onePassWatcher_Changed(Object source, FileSystemEventArgs e)
        {
            switch (e.ChangeType)
            {
                case WatcherChangeTypes.Created:
                    onePassAddFlag = 1;
                    break;
                case WatcherChangeTypes.Deleted:
                    onePassAddFlag = 0;
                    break;
                default:
                    break;
            }
        }

        public enum LogLevel { Critical = 1, Trace };
        private enum WpsStatusCode
        {
            WPS_STATUS_INITIAL = 0,         //初期設定状態、不定
            WPS_STATUS_READY = 1,           //初期設定の結果 DLL準備完了
            WPS_STATUS_CONFIGFILE = 2,      //生成要求コマンドにより設定ファイルが生成された状態
            WPS_STATUS_PMCOM = 3,           //PMcomを生成で返答できた状態
            WPS_STATUS_CONVERSION = 4,      //原反から変換中
        };
        static WpsStatusCode stateTrans = WpsStatusCode.WPS_STATUS_INITIAL;
        public enum WpsErrorCode
        {
            WPS_ERROR_NONE = 0,
            WPS_ERROR_INITIALIZE = errorCode,
            WPS_ERROR_CONFIGFILE = errorCode * 2,   //設定ファイル取得失敗・アクセス不可
            WPS_ERROR_EFFECT = errorCode * 3,
            WPS_ERROR_NOPQ = errorCode * 4,
            WPS_ERROR_PIPE = errorCode * 5,
            WPS_ERROR_OPTION = errorCode * 6,
            WPS_ERROR_CONVERSION = errorCode * 7,
            WPS_ERROR_TIMEOUT = errorCode * 8,
            WPS_ERROR_CONVERSION_BREAK = errorCode * 9,
            WPS_ERROR_PRINTER = errorCode * 10
        }

        public enum ReportStatus
        {
            Progress = 1,
            Status,
            Error,
            Spool
        }

        public delegate void WriteLog(Int32 logLevel, IntPtr logValue);
        //プロトコルを定義、共有する
		public delegate void StatusReportCallBack(Int32 kind, Int32 statusValue);

        private static WriteLog pWriteLog = null;
        private static StatusReportCallBack pStatusReportCallBack = null;
        private static bool cancelTransform = false;

        public static unsafe void outLog(LogLevel logLevel, string logString)
        {
            if (pWriteLog != null)
            {
                byte[] logBytes = Encoding.Unicode.GetBytes(logString + "\0");
                fixed (byte* p = logBytes)
                {
                    pWriteLog((int)logLevel, (IntPtr)p);
                }
            }
        }

        public static void StatusReport(ReportStatus status, int statusValue)
        {
            if (pStatusReportCallBack != null && status != ReportStatus.Status && status != ReportStatus.Error)
                pStatusReportCallBack((int)status, statusValue);
        }

        static public Int32 WpsInitialSettings(IntPtr settingDirectory, WriteLog writeLog,
                                        StatusReportCallBack func)
        {
            WpsErrorCode retval = WpsErrorCode.WPS_ERROR_NONE;
            pWriteLog = writeLog;
            pStatusReportCallBack = func;
            baseDirectory = Marshal.PtrToStringAuto(settingDirectory);
            string logString = string.Format("{0}:Base={1},Log={2},Status={3}",
                MethodBase.GetCurrentMethod().Name, baseDirectory,
                writeLog == null ? "Disable" : "Enable", func == null ? "Disable" : "Enable");
            outLog(LogLevel.Critical, logString);
            if (!Directory.Exists(baseDirectory))
                retval = WpsErrorCode.WPS_ERROR_INITIALIZE;
            else
            {
                stateTrans = WpsStatusCode.WPS_STATUS_READY;
                StatusReport(ReportStatus.Status, (int)stateTrans);
            }
            return (int)retval;
        }
        static public IntPtr WpsJobSettings(IntPtr modelName, IntPtr jobHeader,IntPtr VJdefault, Int32 length)
        {
            outLog(LogLevel.Critical, MethodBase.GetCurrentMethod().Name);
            IntPtr resultPmCommands = IntPtr.Zero;
            string logString = "";
            String pmAns = "";
            WpsErrorCode retval = WpsErrorCode.WPS_ERROR_CONFIGFILE;
            if (modelName == IntPtr.Zero || jobHeader == IntPtr.Zero ) {
                printerName = "";
                logString = string.Format("{0}:Invalid Argument(s)",
                    MethodBase.GetCurrentMethod().Name);
            }
            else {
                printerName = Marshal.PtrToStringAuto(modelName);
                Marshal.Copy(jobHeader, orgFileHeader, 0, orgFileHeader.Length);
                logString = string.Format("{0}:Printer={1},VJdefault={2}",
                    MethodBase.GetCurrentMethod().Name, printerName, vjDefault);
                outLog(LogLevel.Trace, logString);
                parameter = new JobParameter(orgFileHeader);
                if (parameter.printQuality == "")
                    logString = string.Format("{0}:Job parameter creation failed", MethodBase.GetCurrentMethod().Name);
                else
                {
                    if (VJdefault != IntPtr.Zero && length > 0)
                    {
                        //	名前的には適切でないが、デバイスファイルのCMYKXに依存しているので、カラー数がカラーか白黒か見るようにする
                        vjDefault = IntPtr2String(VJdefault, length);
                        logString = string.Format("{0}:Printer={1},VJdefault={2}",
                            MethodBase.GetCurrentMethod().Name, printerName, vjDefault);
                        outLog(LogLevel.Trace, logString);
                        String param = PickPmCommand(vjDefault, "@MT");
                        if (param != "")
                        {
                            param = param.Replace(";", "");
                            param = param.Replace("@MT", "");

                            if (param.Length > 0)
                            {
                                // frequency change 
                            }
                        }
                        param = PickPmCommand(vjDefault, "@CL-");
                        if (param != "")
                        {
                            param = param.Replace(";", "");
                            param = param.Replace("@CL-", "");
                            int changeColor = 0;
                            if (param.Length > 0 && int.TryParse(param, out changeColor))
                            {
                                if (parameter.colorMode < changeColor)
                                    parameter.outColorMode = changeColor;
                            }
                        }
                    }
                    retval = preparePassDivCond(parameter, ref passDivConds);
                    if (retval != WpsErrorCode.WPS_ERROR_NONE)
                        logString = string.Format("{0}:pass div cond creation failed", MethodBase.GetCurrentMethod().Name);
                    else
                    {
                        onePassAddFlag = 0;
                        passDivConds.efNum = parameter.efParam;
                        stateTrans = WpsStatusCode.WPS_STATUS_CONFIGFILE;
                        passDivConds.blankLines = 0;
                        //まずは指定
                        String param = PickPmCommand(vjDefault, "@PX");
                        if (param != "")
                        {
                            param = param.Trim(';');
                            param = param.Replace("@PX", "");
                            string[] resolutions = param.Split(',');
                            if (resolutions.Length > 1)
                            {
                                passDivConds.moeResolution = int.Parse(resolutions[0]);
                                passDivConds.nozzleResolution = int.Parse(resolutions[1]);
                            }
                        }
                        //実機で対応していない場合はプリンタ判別時に差し替えられる
                        passDivConds.nozzleResolution = passDivConds.nozzleResolution == 0 ? 600 : passDivConds.nozzleResolution;
                        passDivConds.moeResolution = passDivConds.moeResolution == 0 ? passDivConds.nozzleResolution % 100 == 0 ? 7200 : 8640 : passDivConds.moeResolution;
                        param = PickPmCommand(vjDefault, "@BD");
                        if (param != "")
                        {
                            param = param.Trim(';');
                            param = param.Replace("@BD", "");
                            //perseconds からバンド数へ変換する
                            passDivConds.blankLines = int.Parse(param) * (passDivConds.passPF * passDivConds.nozzleResolution) / passDivConds.moeResolution;
                        }
                        pmAns = MakePMcomString(parameter, passDivConds);
                        StatusReport(ReportStatus.Status, (int)stateTrans);
                    }
                }
            }
            //	Byでソートされたら先頭に入れる予定、後置するとWinで読めない
            if (pmAns != "")
                pmAns = "\x07" + pmAns;
            byte[] byteResult = Encoding.ASCII.GetBytes(pmAns + "\x00");
            if (retval != WpsErrorCode.WPS_ERROR_NONE)
            {
                outLog(LogLevel.Trace, logString);
                StatusReport(ReportStatus.Error, (int)retval);
            }
            unsafe
            {
                fixed (byte* p = byteResult)
                {
                    resultPmCommands = (IntPtr)p;
                }
            }
            if (retval == WpsErrorCode.WPS_ERROR_NONE)
            {
                stateTrans = WpsStatusCode.WPS_STATUS_PMCOM;
                StatusReport(ReportStatus.Status, (int)stateTrans);
                logString = string.Format("{0}:PMcom={1}",
                    MethodBase.GetCurrentMethod().Name, pmAns);
                outLog(LogLevel.Trace, logString);
            }
            return resultPmCommands;
        }

        static public Int32 WpsOptionSettings(IntPtr options)
        {
            outLog(LogLevel.Critical, MethodBase.GetCurrentMethod().Name);
            if (stateTrans != WpsStatusCode.WPS_STATUS_PMCOM)
                return (int)WpsErrorCode.WPS_ERROR_EFFECT;
            WpsErrorCode retval = WpsErrorCode.WPS_ERROR_NONE;
            string cmdOption = Marshal.PtrToStringAuto(options);
            string[] args = cmdOption.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            checkCommandOptions(args, ref arguments);
            if (arguments.ContainsKey(Abort))
                setDirectoryWatcher(arguments);
            string logString = string.Format("{0}:Options={1}",
                    MethodBase.GetCurrentMethod().Name, cmdOption);
            outLog(LogLevel.Trace, logString);
            //2段目デバイスは出力先を指定しない
            // ただし、endサーバの場合はファイルを監視することが出来ないので、COMMAND LINAの--onePassオプションを
            // PMANSの受け取り時に監視し、継続して文字が来た場合に次に被らない行にするように追加
            if (arguments.ContainsKey("--planeSelection") && arguments["--planeSelection"] != "" )
            {
                int addnum = -1;
                string[] planes = arguments["--planeSelection"].Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                parameter.planeSelection.Clear();
                foreach (var plane in planes)
                {
                    if (int.TryParse(plane, out addnum))
                        parameter.planeSelection.Add(addnum);
                }
            }
 
            if (arguments.ContainsKey("--onePass") && arguments.ContainsKey(Abort))
            {
                if( File.Exists(Path.Combine(Path.GetDirectoryName(arguments[Abort]), "onePass"))) {
                    onePassAddFlag = 1;
                    if (!int.TryParse(arguments["--onePass"], out onePassAddFeed))
                        onePassAddFeed = 0;
                }
            }
            return (int)retval;
        }
        static public Int32 WpsConversionStart(IntPtr PMans, Int32 length, IntPtr inPipeName, IntPtr outPipeName)
        {
            outLog(LogLevel.Critical, MethodBase.GetCurrentMethod().Name);
            WpsErrorCode retval = WpsErrorCode.WPS_ERROR_NONE;

            if (passDivConds == null)
            {
                stateTrans = WpsStatusCode.WPS_STATUS_READY;
                StatusReport(ReportStatus.Status, (int)stateTrans);
                outLog(LogLevel.Critical, "Error Terminate form " + MethodBase.GetCurrentMethod().Name);
                return (int)WpsErrorCode.WPS_ERROR_NOPQ;
            }

            string pmAns = IntPtr2String(PMans, length);
            if ((retval = checkPmAns(pmAns, ref passDivConds)) != WpsErrorCode.WPS_ERROR_NONE)
                return (int)retval;
            string ngNozzle = "";
            if (arguments.ContainsKey("--ngNozzle") && arguments["--ngNozzle"] != "")
                ngNozzle = arguments["--ngNozzle"];
            if (!passDivConds.MakePrintEffects(baseDirectory, parameter.bitPerPix.Value, ngNozzle))
                return (int)WpsErrorCode.WPS_ERROR_EFFECT;

            string inName = Marshal.PtrToStringAuto(inPipeName);
            string outName = Marshal.PtrToStringAuto(outPipeName);

            retval = OpenPipe(inName, false);
            if (retval == WpsErrorCode.WPS_ERROR_NONE)
            {
                retval = OpenPipe(outName, true);
                if (retval == WpsErrorCode.WPS_ERROR_NONE)
                {
                    // 読込開始
                    rtlFile = new RtlStreamHandler(inStream, 0);
                    stateTrans = WpsStatusCode.WPS_STATUS_CONVERSION;
                    StatusReport(ReportStatus.Status, (int)stateTrans);
                    retval = (WpsErrorCode)StartConversion(parameter,passDivConds, pmAns, rtlFile, outPipe, null, false);
                    if (inPipe.IsConnected)
                        inPipe.Close();
                    if (outPipe.IsConnected)
                        outPipe.Close();
                }
            }
            stateTrans = WpsStatusCode.WPS_STATUS_READY;
            StatusReport(ReportStatus.Status, (int)stateTrans);
            outLog(LogLevel.Critical, "Terminate from " + MethodBase.GetCurrentMethod().Name);
            return (int)retval;
        }
        static public Int32 WpsConversionTerminate()
        {
            outLog(LogLevel.Critical, MethodBase.GetCurrentMethod().Name);
            WpsErrorCode retval = WpsErrorCode.WPS_ERROR_NONE;
            if(stateTrans == WpsStatusCode.WPS_STATUS_CONVERSION)
                cancelTransform = true;
            return (int)retval;
        }
        static public Int32 WpsFinish()
        {
            outLog(LogLevel.Critical, MethodBase.GetCurrentMethod().Name);
            WpsErrorCode retval = WpsErrorCode.WPS_ERROR_NONE;
            return (int)retval;
        }

        static public IntPtr WpsNozzleCheckSetting(IntPtr modelName, IntPtr basePmCommands, IntPtr VJdefault, Int32 length)
        {
            outLog(LogLevel.Critical, MethodBase.GetCurrentMethod().Name);
            IntPtr resultPmCommands = IntPtr.Zero;
            string logString = "";
            String pmAns = "";
            WpsErrorCode retval = WpsErrorCode.WPS_ERROR_CONFIGFILE;
            if (modelName == IntPtr.Zero || basePmCommands == IntPtr.Zero){
                printerName = "";
                logString = string.Format("{0}:Invalid Argument(s)",
                    MethodBase.GetCurrentMethod().Name);
            }
            else{
                printerName = Marshal.PtrToStringAuto(modelName);
                pmAns = Marshal.PtrToStringAuto(basePmCommands);
                Array.Clear(orgFileHeader, 0, orgFileHeader.Length);
                Marshal.Copy(basePmCommands, orgFileHeader, 0, pmAns.Length);
                logString = string.Format("{0}:Printer={1},VJdefault={2}",
                    MethodBase.GetCurrentMethod().Name, printerName, vjDefault);
                outLog(LogLevel.Trace, logString);
                parameter = new JobParameter(orgFileHeader);
                if (parameter.printQuality == "")
                    logString = string.Format("{0}:Job parameter creation failed", MethodBase.GetCurrentMethod().Name);
                else
                {
                    retval = preparePassDivCond(parameter, ref passDivConds);
                    if (retval != WpsErrorCode.WPS_ERROR_NONE)
                        logString = string.Format("{0}:pass div cond creation failed", MethodBase.GetCurrentMethod().Name);
                    else
                    {
                        if (VJdefault != IntPtr.Zero && length > 0)
                        {
							vjDefault = IntPtr2String(VJdefault, length);
                            logString = string.Format("{0}:Printer={1},VJdefault={2}",
                                MethodBase.GetCurrentMethod().Name, printerName, vjDefault);
                            outLog(LogLevel.Trace, logString);
                            String param = PickPmCommand(vjDefault, "@MT");
                            if (param != "")
                            {
                                param = param.Replace(";", "");
                                param = param.Replace("@MT", "");

                                if (param.Length > 0)
                                {
                                    // frequency change
                                }
                            }
                            param = PickPmCommand(vjDefault, "@CL-");
                            if (param != "")
                            {
                                param = param.Replace(";", "");
                                param = param.Replace("@CL-", "");
                                int changeColor = 0;
                                if (param.Length > 0 && int.TryParse(param, out changeColor))
                                {
                                    if (parameter.colorMode < changeColor)
                                    {
                                        parameter.colorMode = changeColor;
                                        parameter.outColorMode = changeColor * (passDivConds.twoMountCtrl ? 2 : 1);
                                    }
                                }
                            }

                            //まずは指定
                            param = PickPmCommand(vjDefault, "@PX");
                            if (param != "")
                            {
                                param = param.Trim(';');
                                param = param.Replace("@PX", "");
                                string[] resolutions = param.Split(',');
                                if (resolutions.Length > 1)
                                {
                                    passDivConds.moeResolution = int.Parse(resolutions[0]);
                                    passDivConds.nozzleResolution = int.Parse(resolutions[1]);
                                }
                            }
                            //360dpiがnull?
                            passDivConds.nozzleResolution = passDivConds.nozzleResolution == 0 ? 360 : passDivConds.nozzleResolution;
                            passDivConds.moeResolution = passDivConds.moeResolution == 0 ? passDivConds.nozzleResolution % 100 == 0 ? 7200 : 8640 : passDivConds.moeResolution;
                            passDivConds.blankLines = 0;
                            param = PickPmCommand(vjDefault, "@BD");
                            if (param != "")
                            {
                                param = param.Trim(';');
                                param = param.Replace("@BD", "");
                                //perseconds からバンド数へ変換する
                                passDivConds.blankLines = int.Parse(param) * (passDivConds.passPF * passDivConds.nozzleResolution) / passDivConds.moeResolution;
                            }
                        }
                        parameter.orgFileImageSize = NozzleCheckPattern.GetPattern2Size(passDivConds, parameter.outColorMode.Value,
                                                                                        nozzleCheckStep, nozzleCheckWidth);
                        parameter.bitPerPix = 1;

                        onePassAddFlag = 0;
                        passDivConds.efNum = parameter.efParam;
                        stateTrans = WpsStatusCode.WPS_STATUS_CONFIGFILE;
                        pmAns = MakePMcomString(parameter, passDivConds);
                        StatusReport(ReportStatus.Status, (int)stateTrans);
                    }
                }
            }
            //	Byでソートされたら先頭に入れる予定、後置するとWinで読めない
            if (pmAns != "")
                pmAns = "\x07" + pmAns;
            byte[] byteResult = Encoding.ASCII.GetBytes(pmAns + "\x00");
            if (retval != WpsErrorCode.WPS_ERROR_NONE)
            {
                outLog(LogLevel.Trace, logString);
                StatusReport(ReportStatus.Error, (int)retval);
            }
            unsafe
            {
                fixed (byte* p = byteResult)
                {
                    resultPmCommands = (IntPtr)p;
                }
            }
            if (retval == WpsErrorCode.WPS_ERROR_NONE)
            {
                stateTrans = WpsStatusCode.WPS_STATUS_PMCOM;
                StatusReport(ReportStatus.Status, (int)stateTrans);
            }
            return resultPmCommands;
        }

        static public Int32 WpsOutNozzleCheckPattern(IntPtr PMans, Int32 length, IntPtr outPipeName)
        {
            outLog(LogLevel.Critical, MethodBase.GetCurrentMethod().Name);
            WpsErrorCode retval = WpsErrorCode.WPS_ERROR_NONE;

            if (passDivConds == null)
            {
                stateTrans = WpsStatusCode.WPS_STATUS_READY;
                StatusReport(ReportStatus.Status, (int)stateTrans);
                outLog(LogLevel.Critical, "Error Terminate form " + MethodBase.GetCurrentMethod().Name);
                return (int)WpsErrorCode.WPS_ERROR_NOPQ;
            }

            string pmAns = IntPtr2String(PMans, length);
            passDivConds.passCR = 1;
            passDivConds.passPF = 1;
            if ((retval = checkPmAns(pmAns, ref passDivConds)) != WpsErrorCode.WPS_ERROR_NONE)
                return (int)retval;

            string outName = Marshal.PtrToStringAuto(outPipeName);
            retval = OpenPipe(outName, true);
            if (retval == WpsErrorCode.WPS_ERROR_NONE)
            {
                stateTrans = WpsStatusCode.WPS_STATUS_CONVERSION;
                StatusReport(ReportStatus.Status, (int)stateTrans);
                // 読込開始
                retval = (WpsErrorCode)StartNozzleCheck2(parameter, passDivConds, pmAns, outPipe, null, false);
                if (outPipe.IsConnected)
                    outPipe.Close();
            }
            return (int)retval;
        }
    }
}
