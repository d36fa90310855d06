// Replacement for the utility library PWUtil (PWUtil.Language.Classes): filling of language texts.
using PWUtil5;

namespace PWUtil.Language.Classes
{
    public static class Language
    {
        /// <summary>
        /// Numbered placeholders %s1, %s2... take the value at that position; each remaining %s
        /// takes the values in order.
        /// </summary>
        public static string FillString(string text, params string[] filllist)
        {
            for (int i = filllist.Length; i >= 1; i--)
            {
                text = text.Replace("%s" + i, filllist[i - 1]);
            }
            return clsStringUtil.FillString(text, filllist);
        }
    }
}
