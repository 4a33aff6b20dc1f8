/*
 * Serves as the base for the classes here that call the web API. It owns one cookie container and
 * sends form-encoded POSTs through it, returning the reply body as text. All requests from an
 * instance share the container, so cookies set by a login reply go out with later requests from
 * the same object.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Web;

namespace NicoLib {
    public abstract class Basic {
        /// <summary>
        /// Sent as the User-Agent header; both constructors set it to empty text.
        /// </summary>
        string UserAgent;
        CookieContainer cc;

        /// <summary>
        /// ニコライブライブラリの基本設定
        /// </summary>
        public Basic() {
            UserAgent = "";
            cc = new CookieContainer();
        }

        /// <summary>
        /// ニコライブライブラリの基本設定
        /// </summary>
        /// <param name="cc">CookieContainerの使用</param>
        public Basic(CookieContainer cc) {
            // Taking the caller's container lets several instances share one cookie session.
            UserAgent = "";
            this.cc = cc;
        }


        /// <summary>
        /// POStリクエストを送ります
        /// </summary>
        /// <param name="url">URL</param>
        /// <returns>response</returns>
        protected string HttpPost(string url) {
            return HttpPost(url, "", "");
        }
        /// <summary>
        /// POSTリクエストを送ります
        /// </summary>
        /// <param name="url">URL</param>
        /// <param name="value">メール："mail={0}" パスワード："password={1}"などといった感じに書く</param>
        /// <param name="valitem">文字列配列[メール,パスワード]</param>
        /// <returns>response</returns>
        protected string HttpPost(string url, string value, params string[] valitem) {
            // Each item is URL-encoded before formatting, so an & or = inside a password stays
            // inside its field, e.g. a&b becomes a%26b.
            for (int loop = 0; loop < valitem.Count(); loop++)
                valitem[loop] = HttpUtility.UrlEncode(valitem[loop]);

            // The pattern fills {0}, {1} and so on in order, e.g. mail={0}&password={1} with two
            // items. The one-argument overload passes an empty pattern, so the body is empty.
            var data = string.Format(value, valitem);
            var buffer = System.Text.Encoding.ASCII.GetBytes(data);
            var webreq = (HttpWebRequest)WebRequest.Create(url);
            webreq.ContentType = "application/x-www-form-urlencoded";
            webreq.UserAgent = UserAgent;
            webreq.ContentLength = buffer.Length;
            webreq.Method = "Post";
            webreq.CookieContainer = cc;

            try {
                var ReqStream = webreq.GetRequestStream();
                ReqStream.Write(buffer, 0, buffer.Length);
                ReqStream.Close();
            } catch(WebException wex) {
                // Any WebException while sending the body yields null, so every caller has to
                // handle a null reply.
                if (wex.Status == WebExceptionStatus.NameResolutionFailure) {
                    Console.WriteLine("ネットワーク接続エラー: ネットワークに繋がっていない可能性があります");
                    return null;
                } else {
                    Console.WriteLine(wex);
                    return null;
                }
            }

            // Exceptions from getting or reading the response are not caught here and reach the
            // caller.
            var webres = webreq.GetResponse();
            var responsestream = webres.GetResponseStream();
            var readstream = new StreamReader(responsestream, System.Text.Encoding.UTF8);
            var response = readstream.ReadToEnd();
            responsestream.Close();

            return response;
        }
    }
}
