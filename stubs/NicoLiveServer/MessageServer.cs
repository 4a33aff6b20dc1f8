// A stand-in for the live service's message server, for running NicoLib here: not the service's
// code, written from what NicoLib sends and reads. Threads of numbered <chat> messages over TCP on
// 127.0.0.1, each message ended by a NUL byte.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml;

namespace NicoLiveServer {
    /// <summary>
    /// Holds numbered threads and the connections that watch them; each thread keeps its own ticket
    /// and post keys.
    /// </summary>
    public class MessageServer {
        class ChatThread {
            public string ticket = Guid.NewGuid().ToString("N").Substring(0, 8);
            public List<string> messages = new List<string>();
            public List<Stream> watchers = new List<Stream>();
            public Dictionary<int, string> postKeys = new Dictionary<int, string>();
        }

        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        readonly Dictionary<string, ChatThread> threads = new Dictionary<string, ChatThread>();
        int lastThread = 1000;

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        public void Start() {
            Listen(listener, Serve);
        }

        /// <summary>Starts the listener and serves each connection on a thread of its own.</summary>
        public static void Listen(TcpListener listener, Action<TcpClient> serve) {
            listener.Start();
            new Thread(() => {
                try {
                    while (true) {
                        var client = listener.AcceptTcpClient();
                        new Thread(() => serve(client)) { IsBackground = true }.Start();
                    }
                } catch (SocketException) {
                    // Stop ended the listener.
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>Stops listening and closes every watcher's connection, as a server that goes away.</summary>
        public void Stop() {
            listener.Stop();
            lock (threads)
                foreach (var chat in threads.Values)
                    lock (chat)
                        chat.watchers.ForEach(watcher => watcher.Close());
        }

        public string CreateThread() {
            lock (threads) {
                var id = (++lastThread).ToString();
                threads[id] = new ChatThread();
                return id;
            }
        }

        ChatThread Find(string id) {
            lock (threads) {
                ChatThread found;
                return threads.TryGetValue(id ?? "", out found) ? found : null;
            }
        }

        /// <summary>The post key of a thread's block (comment number / 100), made on first ask.</summary>
        public string PostKey(string thread, int block) {
            var chat = Find(thread);
            if (chat == null) return "";
            lock (chat) {
                if (!chat.postKeys.ContainsKey(block))
                    chat.postKeys[block] = Guid.NewGuid().ToString("N");
                return chat.postKeys[block];
            }
        }

        /// <summary>Numbers a message, keeps it and sends it to every watcher of its thread.</summary>
        public int Post(string thread, string text, string mail, string userId, string premium) {
            var chat = Find(thread);
            lock (chat) {
                var no = chat.messages.Count + 1;
                var anonymity = Array.IndexOf(mail.Split(' '), "184") >= 0 ? " anonymity=\"1\"" : "";
                var message = string.Format("<chat thread=\"{0}\" no=\"{1}\" date=\"{2}\" mail=\"{3}\" user_id=\"{4}\" premium=\"{5}\"{6}>{7}</chat>",
                    thread, no, DateTimeOffset.UtcNow.ToUnixTimeSeconds(), SecurityElement.Escape(mail),
                    SecurityElement.Escape(userId), SecurityElement.Escape(premium), anonymity, SecurityElement.Escape(text));
                chat.messages.Add(message);
                foreach (var watcher in chat.watchers.ToArray()) {
                    try {
                        Send(watcher, message);
                    } catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException) {
                        chat.watchers.Remove(watcher);
                    }
                }
                return no;
            }
        }

        static void Send(Stream stream, string message) {
            var bytes = Encoding.UTF8.GetBytes(message + "\0");
            stream.Write(bytes, 0, bytes.Length);
        }

        void Serve(TcpClient client) {
            var stream = client.GetStream();
            var pending = new MemoryStream();
            var buffer = new byte[4096];
            try {
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0) {
                    for (int i = 0; i < read; i++) {
                        if (buffer[i] != 0) {
                            pending.WriteByte(buffer[i]);
                            continue;
                        }
                        var message = Encoding.UTF8.GetString(pending.ToArray()).Trim();
                        pending.SetLength(0);
                        if (message.Length > 0)
                            Handle(stream, message);
                    }
                }
            } catch (Exception ex) when (ex is IOException || ex is XmlException) {
                Console.Error.WriteLine("message server: " + ex.Message);
            }
            client.Close();
        }

        void Handle(Stream stream, string message) {
            var doc = new XmlDocument();
            doc.LoadXml(message);
            var element = doc.DocumentElement;
            var chat = Find(element.GetAttribute("thread"));
            if (chat == null) return;
            if (element.Name == "thread") {
                int from;
                int.TryParse(element.GetAttribute("res_from"), out from);
                lock (chat) {
                    Send(stream, string.Format("<thread resultcode=\"0\" thread=\"{0}\" last_res=\"{1}\" ticket=\"{2}\" server_time=\"{3}\"/>",
                        element.GetAttribute("thread"), chat.messages.Count, chat.ticket, DateTimeOffset.UtcNow.ToUnixTimeSeconds()));
                    var first = from < 0 ? Math.Max(0, chat.messages.Count + from) : from > 0 ? from - 1 : chat.messages.Count;
                    for (int i = first; i < chat.messages.Count; i++)
                        Send(stream, chat.messages[i]);
                    chat.watchers.Add(stream);
                }
            } else if (element.Name == "chat") {
                lock (chat) {
                    if (element.GetAttribute("ticket") != chat.ticket
                        || element.GetAttribute("postkey") != PostKey(element.GetAttribute("thread"), chat.messages.Count / 100)) {
                        Console.Error.WriteLine("message server: refused " + message);
                        return;
                    }
                    Post(element.GetAttribute("thread"), element.InnerText, element.GetAttribute("mail"),
                        element.GetAttribute("user_id"), element.GetAttribute("premium"));
                }
            }
        }
    }
}
