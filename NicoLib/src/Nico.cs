/*
 * Adds login to the base HTTP class. Login posts the mail and password, sets isLogin from the
 * reply and leaves the session cookies in the shared container for later requests. The
 * two-argument constructor logs in at once, and its result shows only through isLogin.
 */
using System;

namespace NicoLib {
    //ログインを行うライブラリ
    public class Nico : Basic {
        /// <summary>
        /// ログインされているかどうか
        /// </summary>
        public bool isLogin { get; private set; }

        public Nico() {
            isLogin = false;
        }

        public Nico(string mail,string password) {
            Login(mail, password);
        }

        /// <summary>
        /// ニコニコへのログイン
        /// </summary>
        /// <param name="mail">メールアドレス</param>
        /// <param name="password">パスワード</param>
        /// <returns></returns>
        public bool Login(string mail, string password) {
            string url = "https://secure.nicovideo.jp/secure/login?site=niconico";
            string value = "mail={0}&password={1}";
            var response = HttpPost(url,value,mail,password);

            // Success means the reply contains a fixed link to my/top; a null reply from a network
            // failure counts as failure.
            if (response != null && response.Contains("<a href=\"my/top\">マイページ</a>")) {
                isLogin = true;
                return true;
            } else {
                isLogin = false;
                return false;
            }
        }
    }
}
