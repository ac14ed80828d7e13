/*
 * Keeps a TCP connection to port 8004 of a fixed host on a background thread and turns each
 * CRLF-terminated line it receives into an AlertMessage. Execute connects, reads into a fixed
 * buffer, cuts out complete lines and passes them to DetectLine. DetectLine parses a leading
 * serial and time and passes non-empty "msg" or "update" lines to OnMessage. After 90 s without
 * data, or when the server closes the connection, the thread reconnects at once; after other
 * errors it waits 15 s first. OnStateChanged reports when the link goes up or down, and Stop
 * aborts the thread.
 */
using System;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.IO;

using PeldeNo;

namespace AlsaLor
{
    /// <summary>
    /// あらぁとくろぅかーくらす
    /// </summary>
    public class SyobocalAlertClient
    {
        /// <summary>
        /// Highest serial seen in a handled message; it starts at -1, so the first such message
        /// with serial 0 or more raises it.
        /// </summary>
        int lastRecvSerial = -1;

        Thread thread;

        /// <summary>
        /// Copied from lastRecvSerial only when a receive times out, so it can lag behind it.
        /// </summary>
        public int AlertSerial; /* 読み込み速度向上目的のためロックせず! */
        /// <summary>
        /// Called on the client thread with true after every connect and with false once after an
        /// error; a reconnect after 90 s of silence does not report false.
        /// </summary>
        public AlertClientStateChanged OnStateChanged;
        bool connected = false;
        /// <summary>
        /// Invoked on the client thread, so a UI handler has to marshal the call to its own thread.
        /// </summary>
        public AlertMessageHandler OnMessage;

        public void Start()
        {
            // スレッドの生成
            thread = new Thread(new ThreadStart(Execute));
            thread.Name = "AlertClientThread";
            thread.Start();
        }

        public void Stop()
        {
            // The abort is caught in Execute, which closes the socket and leaves its loop; Start
            // must have run first.
            thread.Abort();
        }

        /// <summary>
        /// Expects "serial,yyyyMMddHHmmss," at the start of the line; the whole line is then
        /// searched by GetPostParam for type, message and link.
        /// </summary>
        private void DetectLine(string line)
        {
            int serial;
            string type;
            string message;
            string link;
            DateTime dt;
            const string datetimeformat = "yyyyMMddHHmmss";

            int idxComma = line.IndexOf(",");
            int idxComma2 = line.IndexOf(",", idxComma + 1);

            try
            {
                // With fewer than two commas, Substring throws an ArgumentOutOfRangeException.
                serial = Convert.ToInt32(line.Substring(0, idxComma));

                // The time is the text between the first and the second comma.
                string ymdhms = line.Substring(idxComma + 1, idxComma2 - (idxComma + 1));
                dt = DateTime.ParseExact(ymdhms, datetimeformat, null);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentOutOfRangeException)
            {
                // A serial or time that will not parse or is missing falls back to 0 and
                // DateTime.MinValue, and the line is still handled.
                serial = 0;
                dt = new DateTime();
            }
            type = SyoboiNet.GetPostParam(line, "type", Encoding.Default);
            message = SyoboiNet.GetPostParam(line, "message", Encoding.Default);
            link = SyoboiNet.GetPostParam(line, "link", Encoding.Default);
            // Other types, and lines with an empty message, are ignored and leave lastRecvSerial
            // unchanged.
            if (type == "msg" || type == "update")
            {
                if (message != "")
                {
                    if (OnMessage != null)
                    {
                        AlertMessage am = new AlertMessage();
                        am.Time = dt;
                        am.Type = type;
                        am.Message = message;
                        am.Link = link;
                        OnMessage(am);
                    }
                    // The serial is recorded even when no handler is attached, and it only ever
                    // rises; a line that fell back to serial 0 never lowers it.
                    if (serial > lastRecvSerial)
                    {
                        lastRecvSerial = serial;
                    }
                }
            }
        }

        private void Execute()
        {
            const int bufsize = 3000;

            // One spare byte beyond bufsize; reads never fill more than bufsize bytes.
            byte[] buf = new byte[bufsize + 1];
            int idx;        // 受信データ終端
            int recv;       // 受信データバイト数
            int i;

            IPEndPoint ipepServer;
            Socket s = null;

            while (true)
            {
                try
                {
                    s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    // The host is resolved on every connect, and its first address is used.
                    ipepServer = new IPEndPoint(Dns.Resolve("cal.syoboi.jp").AddressList[0], 8004);
                    s.Connect(ipepServer);
                    // A 6 s receive timeout makes a blocked Receive return regularly, so the 90 s
                    // silence check gets to run.
                    s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 6000);
                    connected = true;
                    if (OnStateChanged != null) OnStateChanged(true);

                    idx = 0;
                    recv = 0;

                    // Reset by every non-empty read. After 90 s without data, or when TickCount
                    // wraps and elapsed goes negative, the connection is dropped and made again.
                    int tickStart = Environment.TickCount;
                    while (true)
                    {
                        int elapsed = Environment.TickCount - tickStart;
                        if (elapsed < 0 || elapsed > 90000)
                        {
                            break;
                        }
                        try
                        {
                            int readSize = bufsize - idx;
                            // With nothing waiting, a 1-byte read blocks until data arrives or the
                            // timeout fires; otherwise it takes what is available, up to the free
                            // buffer space.
                            if (s.Available == 0)
                            {
                                readSize = 1;
                            }
                            else if (readSize > s.Available)
                            {
                                readSize = s.Available;
                            }

                            recv = s.Receive(buf, idx, readSize, System.Net.Sockets.SocketFlags.None);
                        }
                        catch (SocketException e)
                        {
                            // 10060 is the Windows timeout code and 10035 (WouldBlock) Mono's; a
                            // timeout is normal idling and publishes lastRecvSerial to AlertSerial
                            // before waiting again.
                            if (e.ErrorCode == 10060 || e.ErrorCode == 10035) /* Windows / Monoのtimeout */
                            {
                                AlertSerial = lastRecvSerial;
                                continue;
                            }
                            else
                            {
                                throw e;
                            }
                        }
                        // A zero-byte read means the server closed the connection, so the loop
                        // is left and the socket closed and reopened.
                        if (recv == 0) break;
                        tickStart = Environment.TickCount;

                        idx += recv;
                        i = 0;
                        // Scans for CR LF; each complete line is decoded with the system default
                        // encoding and passed to DetectLine, and the rest is shifted to the front.
                        // With idx 10 and a CR at 4, bytes 0–3 are the line, bytes 6–9 move to
                        // 0–3, and idx becomes 4.
                        while (i < idx - 1)
                        {
                            if (buf[i] == 0x0d && buf[i + 1] == 0x0a)
                            {
                                string str = System.Text.Encoding.Default.GetString(buf, 0, i);
                                DetectLine(str);
                                Array.Copy(buf, i + 2, buf, 0, bufsize - (i + 2));
                                idx -= i + 2;
                                i = 0;
                            }
                            else
                            {
                                i++;
                            }
                        }
                        // A full buffer with no line end is discarded, so a line longer than 3000
                        // bytes is lost.
                        if (idx >= bufsize)
                        {
                            idx = 0;
                        }
                    }
                    s.Close();
                }
                catch (ThreadAbortException)
                {
                    // Stop aborts the thread, which may still hold an open connection.
                    if (s != null)
                    {
                        s.Close();
                    }
                    break;
                }
                catch
                {
                    // Disconnection is reported only once, then the socket is closed and the
                    // thread waits 15 s before connecting again.
                    if (connected)
                    {
                        connected = false;
                        if (OnStateChanged != null) OnStateChanged(connected);
                    }

                    if (s != null)
                    {
                        s.Close();
                    }
                    Console.WriteLine(DateTime.Now.ToString() + "待機");
                    Thread.Sleep(15000);
                }
            }
        }
    }
}
