/*
 * Asks the alert-info endpoint once for a message server host, port and thread, then keeps a TCP
 * connection to that server on a background thread and turns each chat message into an AlertInfo
 * raised through getAlertEvent. Start fetches the settings and launches AlertMain. The three
 * connection fields are written by Start and read only by AlertMain, so Start must run first.
 * status becomes true before the thread starts and false when the read loop ends or DisConnect
 * aborts it, so Start refuses a second watch while one runs.
 */
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using System;

namespace NicoLib {
    //アラートを取得するライブラリ
    /// <summary>
    /// Watches the alert server for newly started broadcasts and raises getAlertEvent for each
    /// one on a background thread.
    /// </summary>
    public class Alert : Nico {
        /// <summary>
        /// Runs AlertMain; it stays null until the first successful Start, which DisConnect relies
        /// on.
        /// </summary>
        Thread alertThread;
        /// <summary>
        /// True from a successful Start until the watch loop ends or DisConnect runs; Start returns
        /// false while it is true.
        /// </summary>
        public bool status { get; private set; }
        public event AlertHandler getAlertEvent;

        /// <summary>
        /// Host, port and thread id taken from the alert-info reply; port is kept as text and
        /// parsed only when AlertMain connects.
        /// </summary>
        string addr;
        string port;
        string thread;

        public Alert() {
            initialization();
        }

        public Alert(string mail,string password) : base(mail,password){
            initialization();
        }

        private void initialization() {
            status = false;
        }

        /// <summary>
        /// 放送中番組の監視を開始します
        /// </summary>
        public bool Start() {
            if (status)
                return false;
            var rawdata = HttpPost("http://live.nicovideo.jp/api/getalertinfo");
            var data = new XmlDocument();
            // HttpPost returns null on a network failure; that, or a reply that is not XML, is
            // reported as false.
            try {
                data.LoadXml(rawdata);
            } catch (Exception ex) {
                Console.WriteLine(ex.Message);
                return false;
            }

            // Each path reads one child of the ms element, which together give the socket target
            // and the thread to request.
            addr = data.SelectSingleNode("getalertstatus/ms/addr").InnerText;
            port = data.SelectSingleNode("getalertstatus/ms/port").InnerText;
            thread = data.SelectSingleNode("getalertstatus/ms/thread").InnerText;

            // Set before the thread starts, so a Start that overlaps this one is refused.
            status = true;

            alertThread = new Thread(AlertMain);
            // A background thread, so an open watch does not keep the process alive on exit.
            alertThread.IsBackground = true;
            alertThread.Start();
            return true;
        }

        void AlertMain() {
            try {
                using (var tcp = new TcpClient(addr, int.Parse(port))) {
                    using (var ns = tcp.GetStream()) {
                        var first = "<thread thread=\"" + thread + "\" version=\"20061206\" res_from=\"-1\" /> ";
                        var firstbuf = Encoding.UTF8.GetBytes(first);
                        // Replaces the trailing space with NUL, the terminator between messages on
                        // this socket and the delimiter SplitMessages splits replies on.
                        firstbuf[firstbuf.Length - 1] = 0x00;
                        ns.Write(firstbuf, 0, firstbuf.Length);

                        // One decoder and one rest string last for the whole connection, so a
                        // UTF-8 character or a message cut at the 500-byte read boundary is
                        // completed by the next read.
                        var decoder = Encoding.UTF8.GetDecoder();
                        var rest = "";
                        while (ns.CanRead) {
                            var readbuf = new byte[500];
                            int readdata;
                            try {
                                readdata = ns.Read(readbuf, 0, readbuf.Length);
                            } catch (IOException ex) when (ex.InnerException is ThreadAbortException) {
                                // DisConnect aborted this thread while it waited in Read.
                                return;
                            }
                            // Read returns 0 once the server closes the connection, which ends the
                            // loop and the watch.
                            if (readdata == 0)
                                break;

                            var messages = Convenience.SplitMessages(decoder, ref rest, readbuf, readdata);
                            foreach (var s in messages) {
                                // Only chat messages carry alerts; the thread reply and any other
                                // message are skipped.
                                if (!s.Contains("chat"))
                                    continue;

                                var text = Convenience.RemoveTag(s);
                                // After the tags are stripped the body is comma-separated, and its
                                // first three fields become broadcast, community and user id in
                                // that order, e.g. 123,c,u gives broadcastID lv123.
                                var ids = text.Split(',');

                                var alertinfo = new AlertInfo(ids[0], ids[1], ids[2]);
                                // Handlers run synchronously on the watch thread, so no further
                                // reads happen until every handler returns.
                                getAlertEvent?.Invoke(alertinfo);
                            }

                        }
                    }
                }
            } catch (Exception ex) when (ex is IOException || ex is SocketException) {
                // The server refused or reset the connection.
                Console.WriteLine(ex.Message);
            }
            // The watch has ended, so a later Start may begin it again.
            status = false;
        }

        /// <summary>
        /// 切断
        /// </summary>
        /// <returns></returns>
        public bool DisConnect() {
            // Aborts the watch thread; AlertMain returns on the abort without clearing status, so
            // it is cleared here. Before any Start the thread is null, and the exception that
            // follows lands in the catch, which returns false.
            try {
                alertThread.Abort();
                status = false;
                return true;
            } catch {
                return false;
            }
        }

        /// <summary>
        /// アラートのデリゲートです
        /// </summary>
        /// <param name="info">新たにアラートがあった場合に返される値</param>
        public delegate void AlertHandler(AlertInfo info);
    }
}
