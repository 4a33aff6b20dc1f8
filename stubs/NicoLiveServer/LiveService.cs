// A stand-in for the live service's web servers, for running NicoLib here: not the service's code,
// written from what NicoLib sends and reads. It listens as an HTTP proxy on 127.0.0.1 and answers
// for the hosts that NicoLib names (secure.nicovideo.jp through CONNECT and its own TLS
// certificate, live.nicovideo.jp, watch.live.nicovideo.jp). Sign-in is a plain stand-in: the
// accounts are the mail and password pairs given on the command line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web;

namespace NicoLiveServer {
    public class LiveService {
        class Broadcast {
            public string community, title, description, communityName, thread;
        }

        public readonly MessageServer Messages = new MessageServer();
        readonly TcpListener listener;
        readonly X509Certificate2 certificate = new X509Certificate2(
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "secure.nicovideo.jp.pfx"), "");
        readonly Dictionary<string, string> passwords = new Dictionary<string, string>();
        readonly Dictionary<string, string> userIds = new Dictionary<string, string>();
        readonly Dictionary<string, string> sessions = new Dictionary<string, string>();
        readonly Dictionary<string, Broadcast> broadcasts = new Dictionary<string, Broadcast>();
        readonly string alertThread;
        int lastBroadcast;

        /// <param name="accounts">mail, password, mail, password, ...</param>
        public LiveService(int port, params string[] accounts) {
            listener = new TcpListener(IPAddress.Loopback, port);
            for (int i = 0; i + 1 < accounts.Length; i += 2) {
                passwords[accounts[i]] = accounts[i + 1];
                userIds[accounts[i]] = (i / 2 + 1).ToString();
            }
            alertThread = Messages.CreateThread();
        }

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        public void Start() {
            Messages.Start();
            MessageServer.Listen(listener, Serve);
        }

        /// <summary>Starts a broadcast with the next lv number and a comment thread, and alerts its start.</summary>
        public string StartBroadcast(string community, string user, string title, string description, string communityName) {
            var broadcast = new Broadcast { community = community, title = title, description = description,
                communityName = communityName, thread = Messages.CreateThread() };
            int number;
            lock (broadcasts) {
                number = ++lastBroadcast;
                broadcasts["lv" + number] = broadcast;
            }
            Messages.Post(alertThread, number + "," + community + "," + user, "", user, "0");
            return "lv" + number;
        }

        public string ThreadOf(string id) {
            return Find(id).thread;
        }

        static string ReadLine(Stream stream) {
            var line = new MemoryStream();
            int b;
            while ((b = stream.ReadByte()) >= 0 && b != '\n')
                if (b != '\r') line.WriteByte((byte)b);
            return Encoding.ASCII.GetString(line.ToArray());
        }

        static Dictionary<string, string> ReadHeaders(Stream stream) {
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string line;
            while ((line = ReadLine(stream)) != "") {
                var colon = line.IndexOf(':');
                headers[line.Substring(0, colon)] = line.Substring(colon + 1).Trim();
            }
            return headers;
        }

        static void Write(Stream stream, string text) {
            var bytes = Encoding.UTF8.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        void Serve(TcpClient client) {
            try {
                Stream stream = client.GetStream();
                var request = ReadLine(stream).Split(' ');
                var headers = ReadHeaders(stream);
                string host, path;
                if (request[0] == "CONNECT") {
                    host = request[1].Split(':')[0];
                    Write(stream, "HTTP/1.1 200 Connection established\r\n\r\n");
                    var ssl = new SslStream(stream);
                    ssl.AuthenticateAsServer(certificate);
                    stream = ssl;
                    path = ReadLine(stream).Split(' ')[1];
                    headers = ReadHeaders(stream);
                } else {
                    var uri = new Uri(request[1]);
                    host = uri.Host;
                    path = uri.PathAndQuery;
                }
                string value;
                if (headers.TryGetValue("Expect", out value) && value == "100-continue")
                    Write(stream, "HTTP/1.1 100 Continue\r\n\r\n");
                var body = new byte[headers.TryGetValue("Content-Length", out value) ? int.Parse(value) : 0];
                for (int read = 0; read < body.Length; )
                    read += stream.Read(body, read, body.Length - read);
                headers.TryGetValue("Cookie", out value);
                string user = null;
                foreach (var cookie in (value ?? "").Split(';'))
                    if (cookie.Trim().StartsWith("user_session="))
                        lock (sessions) sessions.TryGetValue(cookie.Trim().Substring(13), out user);

                string setCookie = null;
                var answer = Answer(host, path, HttpUtility.ParseQueryString(Encoding.ASCII.GetString(body)), user, ref setCookie);
                var bytes = Encoding.UTF8.GetBytes(answer);
                Write(stream, "HTTP/1.1 200 OK\r\nContent-Type: text/xml; charset=utf-8\r\nContent-Length: " + bytes.Length
                    + "\r\nConnection: close\r\n" + (setCookie == null ? "" : "Set-Cookie: " + setCookie + "\r\n") + "\r\n");
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush();
            } catch (Exception ex) {
                Console.Error.WriteLine("proxy: " + ex.Message);
            }
            client.Close();
        }

        string Answer(string host, string path, System.Collections.Specialized.NameValueCollection form, string user, ref string setCookie) {
            if (host == "secure.nicovideo.jp" && path.StartsWith("/secure/login")) {
                string password;
                if (form["mail"] == null || !passwords.TryGetValue(form["mail"], out password) || password != form["password"])
                    return "<html><body>ログイン</body></html>";
                var token = Guid.NewGuid().ToString("N");
                lock (sessions) sessions[token] = userIds[form["mail"]];
                setCookie = "user_session=" + token + "; Domain=.nicovideo.jp; Path=/";
                return "<html><body><a href=\"my/top\">マイページ</a></body></html>";
            }
            if (host == "live.nicovideo.jp" && path == "/api/getalertinfo")
                return string.Format("<getalertstatus status=\"ok\"><ms><addr>127.0.0.1</addr><port>{0}</port><thread>{1}</thread></ms></getalertstatus>",
                    Messages.Port, alertThread);
            if (host == "live.nicovideo.jp" && path.StartsWith("/api/getstreaminfo/")) {
                var id = path.Substring(19);
                var broadcast = Find(id);
                if (broadcast == null)
                    return "<getstreaminfo status=\"fail\"><error><code>notfound</code></error></getstreaminfo>";
                return string.Format("<getstreaminfo status=\"ok\"><request_id>{0}</request_id><streaminfo><title>{1}</title><description>{2}</description></streaminfo>"
                    + "<communityinfo><name>{3}</name><thumbnail>http://live.nicovideo.jp/thumbnail/{4}.jpg</thumbnail></communityinfo></getstreaminfo>",
                    id, SecurityElement.Escape(broadcast.title), SecurityElement.Escape(broadcast.description),
                    SecurityElement.Escape(broadcast.communityName), SecurityElement.Escape(broadcast.community));
            }
            if (host == "live.nicovideo.jp" && path == "/api/getplayerstatus") {
                var broadcast = Find(form["v"]);
                if (user == null || broadcast == null)
                    return "<getplayerstatus status=\"fail\"><error><code>" + (user == null ? "notlogin" : "notfound") + "</code></error></getplayerstatus>";
                return string.Format("<getplayerstatus status=\"ok\"><stream><id>{0}</id></stream><user><user_id>{1}</user_id><is_premium>0</is_premium></user>"
                    + "<ms><addr>127.0.0.1</addr><port>{2}</port><thread>{3}</thread></ms></getplayerstatus>",
                    form["v"], user, Messages.Port, broadcast.thread);
            }
            if (host == "watch.live.nicovideo.jp" && path == "/api/getpostkey") {
                int block;
                if (user == null || !int.TryParse(form["block_no"], out block))
                    return "postkey=";
                return "postkey=" + Messages.PostKey(form["thread"], block);
            }
            return "<error>not found</error>";
        }

        Broadcast Find(string id) {
            lock (broadcasts) {
                Broadcast found;
                return broadcasts.TryGetValue(id ?? "", out found) ? found : null;
            }
        }

        /// <summary>
        /// NicoLiveServer.exe PORT [MAIL PASSWORD]...: each line on standard input,
        /// "community,user,title,description,community name", starts a broadcast.
        /// </summary>
        static void Main(string[] args) {
            var service = new LiveService(int.Parse(args[0]), args.Skip(1).ToArray());
            service.Start();
            Console.WriteLine("proxy on 127.0.0.1:" + service.Port + ", message server on 127.0.0.1:" + service.Messages.Port);
            string line;
            while ((line = Console.ReadLine()) != null) {
                var fields = line.Split(new[] { ',' }, 5);
                if (fields.Length < 5) {
                    Console.WriteLine("community,user,title,description,community name");
                    continue;
                }
                Console.WriteLine(service.StartBroadcast(fields[0], fields[1], fields[2], fields[3], fields[4]) + " started");
            }
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
