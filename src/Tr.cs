using System.Collections.Generic;
using System.Globalization;

namespace Tao
{
    /// <summary>
    /// Looks up the user-visible texts in the table of the current UI language, chosen again on
    /// every call.
    /// </summary>
    public static class Tr
    {
        /// <summary>
        /// The text for Key in the current UI language. A key that table lacks falls back to
        /// English, and a key English lacks comes back as the key itself.
        /// </summary>
        public static string Get(string Key)
        {
            if (Table().TryGetValue(Key, out string Text) || English.Texts.TryGetValue(Key, out Text))
            {
                return Text;
            }
            return Key;
        }

        /// <summary>
        /// The text for Key with its {n} placeholders filled from Args.
        /// </summary>
        public static string Format(string Key, params object[] Args)
        {
            return string.Format(Get(Key), Args);
        }

        /// <summary>
        /// Chinese, French and Spanish by the UI culture's language; anything else gets English.
        /// </summary>
        private static Dictionary<string, string> Table()
        {
            switch (CultureInfo.CurrentUICulture.TwoLetterISOLanguageName)
            {
                case "zh": return Chinese.Texts;
                case "fr": return French.Texts;
                case "es": return Spanish.Texts;
                default: return English.Texts;
            }
        }
    }
}
