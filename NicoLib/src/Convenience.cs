using System;
using System.Text;

namespace NicoLib {
    //便利な何か
    public static class Convenience {
        /// <summary>
        /// Keeps only text outside angle brackets. For example "&lt;a&gt;1,2&lt;/a&gt;" becomes
        /// "1,2". Nested or unbalanced brackets are not tracked; each '&lt;' or '&gt;' just toggles
        /// the state.
        /// </summary>
        public static string RemoveTag(string article) {
            char[] ch = article.ToCharArray();
            bool TagStatus = false;
            StringBuilder result = new StringBuilder();
            for (int loop = 0; loop < ch.Length; loop++) {
                if (ch[loop] == '<')
                    TagStatus = true;
                else if (ch[loop] == '>')
                    TagStatus = false;
                else if (!TagStatus)
                    result.Append(ch[loop]);

            }
            return result.ToString();
        }

        /// <summary>
        /// Decodes only the bytes read and returns the NUL-ended messages among them; a message or
        /// character cut at the end of this read is kept in rest until the rest arrives with its NUL.
        /// </summary>
        internal static string[] SplitMessages(Decoder decoder, ref string rest, byte[] readbuf, int readdata) {
            var chars = new char[Encoding.UTF8.GetMaxCharCount(readdata)];
            var str = rest + new string(chars, 0, decoder.GetChars(readbuf, 0, readdata, chars, 0));
            rest = str.Substring(str.LastIndexOf('\0') + 1);
            return str.Substring(0, str.Length - rest.Length).Split(new string[] { "\0" }, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
