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
    }
}
