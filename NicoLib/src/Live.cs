/*
 * Joins the comment stream of one live broadcast and can post comments to it. Start first calls
 * GetOption, which fetches the player status and stores the message server, thread, user id and
 * premium flag, and only then does a background thread connect and read NUL-ended messages.
 * CommentCheck takes the ticket and first post key from the thread reply and turns each chat into
 * a Comment raised through getCommentEvent, refreshing the key every hundredth comment.
 * SendComment opens its own connection and uses the stored ticket and postKey, so it relies on a
 * running watch that has received the thread reply.
 */
using System.IO;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml;
using System;

namespace NicoLib {
    //放送中番組の生放送のライブ取得を行うライブラリ
    public class Live : Nico {
        /// <summary>
        /// Runs GetCommentMain; it stays null until the first successful Start, which DisConnect
        /// relies on.
        /// </summary>
        Thread getCommentThread;
        public bool status { get; private set; }
        public event CommentHandler getCommentEvent;

        string broadcastID;
        string addr;
        string port;
        string thread;
        /// <summary>
        /// Ticket from the server's thread reply; every posted chat element carries it.
        /// </summary>
        string ticket;
        string user_id;
        string is_premium;

        /// <summary>
        /// Comment number to start reading from, sent as res_from; Start(lvno) passes -1.
        /// </summary>
        int res_from;
        /// <summary>
        /// Post key for the current block of 100 comments. GetPostKey replaces it on the read
        /// thread while send threads read it.
        /// </summary>
        string postKey;

        public Live(string mail, string password) : base(mail, password) {
            initialization();
        }

        private void initialization() {
            status = false;
        }

        /// <summary>
        /// 指定されたlvの監視を開始します
        /// </summary>
        /// <param name="lvno">lv</param>
        public bool Start(string lvno) {
            return Start(lvno, -1);
        }

        /// <summary>
        /// 指定されたlvを指定されたresas番号から監視を開始します
        /// </summary>
        /// <param name="lvno"></param>
        /// <param name="no"></param>
        /// <returns></returns>
        public bool Start(string lvno, int no) {
            if (status) return false;

            // Settings are fetched before status changes, so a failed lookup leaves the instance
            // free to try again.
            var check = GetOption(lvno);
            if (!check) return false;

            broadcastID = lvno;
            res_from = no;

            // Set before the thread starts, so an overlapping Start is refused.
            status = true;

            getCommentThread = new Thread(GetCommentMain);
            getCommentThread.IsBackground = true;
            getCommentThread.Start();
            return true;
        }

        bool GetOption(string lvno) {
            var url = "http://live.nicovideo.jp/api/getplayerstatus";
            var value = "v={0}";
            var rawdata = HttpPost(url, value, lvno);
            var data = new XmlDocument();
            // A null reply (network failure), one that is not XML, or a missing node (a null
            // reference on InnerText) is caught here and reported as false.
            try {
                data.LoadXml(rawdata);
                addr = data.SelectSingleNode("getplayerstatus/ms/addr").InnerText;
                port = data.SelectSingleNode("getplayerstatus/ms/port").InnerText;
                thread = data.SelectSingleNode("getplayerstatus/ms/thread").InnerText;
                user_id = data.SelectSingleNode("getplayerstatus/user/user_id").InnerText;
                is_premium = data.SelectSingleNode("getplayerstatus/user/is_premium").InnerText;
                return true;
            } catch (Exception ex) {
                Console.WriteLine(ex.Message);
                return false;
            }
        }

        void GetCommentMain() {
            try {
                using (var tcp = new TcpClient(addr, int.Parse(port))) {
                    using (var ns = tcp.GetStream()) {
                        // Requests the thread from res_from on; the trailing space is overwritten
                        // below with the NUL that ends every message on this socket.
                        var first = "<thread thread=\"" + thread + "\" res_from=\"" + res_from + "\" version=\"20061206\" /> ";
                        var firstbuf = Encoding.UTF8.GetBytes(first);
                        firstbuf[firstbuf.Length - 1] = 0x00;
                        ns.Write(firstbuf, 0, firstbuf.Length);

                        // The decoder and rest last across reads, so a character or message cut at
                        // the 500-byte boundary is completed by the next read.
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
                            // Zero bytes means the server closed the stream, which ends the watch.
                            if (readdata == 0)
                                break;

                            var messages = Convenience.SplitMessages(decoder, ref rest, readbuf, readdata);
                            foreach (var s in messages) {
                                CommentCheck(s);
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

        void CommentCheck(string text) {
            // Messages are told apart by their opening tag; anything other than chat or thread is
            // ignored.
            if (text.StartsWith("<chat")) {
                try {
                    var doc = new XmlDocument();
                    doc.LoadXml(text);
                    var comment = new Comment(doc);
                    getCommentEvent?.Invoke(comment);

                    // A comment whose number is a multiple of 100 opens a new block, e.g. number
                    // 200 fetches the post key for block 2.
                    if (comment.no % 100 == 0)
                        GetPostKey(comment.no);
                } catch {
                    Console.WriteLine("error - " + text);
                }
            } else if (text.StartsWith("<thread")) {
                try {
                    var doc = new XmlDocument();
                    doc.LoadXml(text);
                    // The thread reply supplies the ticket and the last comment number, and the
                    // first post key is fetched from that number, e.g. last_res 345 gives block 3.
                    ticket = doc["thread"].GetAttribute("ticket");
                    GetPostKey(int.Parse(doc["thread"].GetAttribute("last_res")));
                } catch {
                    Console.WriteLine("error - " + text);
                }
            }
        }

        /// <summary>
        /// コメントを送信
        /// </summary>
        public void SendComment(Comment comment) {
            // Each send runs on its own background thread, so the call returns at once and
            // failures are only written to the console.
            var sendThread = new Thread(SendCommentThread);
            sendThread.IsBackground = true;
            sendThread.Start(comment);
        }

        void GetPostKey(int no) {
            // The block number is the comment number divided by 100 with integer division, e.g.
            // 199 gives 1 and 200 gives 2.
            var reply = HttpPost("http://watch.live.nicovideo.jp/api/getpostkey", "thread={0}&block_no={1}", thread, (no / 100).ToString());
            // Keeps the reply from its ninth character on. A null or shorter reply throws, and the
            // catch in CommentCheck absorbs it.
            postKey = reply.Substring(8, reply.Length - 8);
        }

        void SendCommentThread(object obj) {
            Comment comment = (Comment)obj;
            try {
                // Each comment gets a new connection to the message server; the read connection is
                // not written to.
                using (var tcp = new TcpClient(addr, int.Parse(port))) {
                    using (var ns = tcp.GetStream()) {
                        // Index {0} is the text, escaped for XML, and comes last in the element body;
                        // vpos is always sent as 0.
                        string chat = string.Format("<chat thread=\"{1}\" ticket=\"{2}\" vpos=\"{3}\" postkey=\"{4}\" mail=\"{5}\" user_id=\"{6}\" premium=\"{7}\">{0}</chat> \0 "
                            , SecurityElement.Escape(comment.text), thread, ticket, 0, postKey, comment.mail, user_id, is_premium);
                        // The format string ends the element with a NUL, the same terminator used
                        // on the read connection.
                        var chatbuf = Encoding.UTF8.GetBytes(chat);
                        ns.Write(chatbuf, 0, chatbuf.Length);
                    }
                }
            } catch (Exception ex) when (ex is IOException || ex is SocketException) {
                // The server could not be reached; the comment is not sent.
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// 切断
        /// </summary>
        /// <returns></returns>
        public bool DisConnect() {
            try {
                // Aborts the read thread; GetCommentMain returns on the abort without clearing
                // status, so it is cleared here. With no prior Start the thread is null and this
                // returns false.
                getCommentThread.Abort();
                status = false;
                return true;
            } catch {
                return false;
            }
        }

        /// <summary>
        /// コメント取得のデリゲートです
        /// </summary>
        /// <param name="comment">コメントクラスのインスタンス</param>
        public delegate void CommentHandler(Comment comment);
    }
}
