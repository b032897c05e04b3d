using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Tao.AppResources;
using Xunit;

namespace Tao.Tests
{
    /// <summary>
    /// The texts of every window come from Tr over the four tables, by the current UI language.
    /// </summary>
    public class TrTests
    {
        /// <summary>Runs Body under the named UI culture, then puts the old one back.</summary>
        private static void WithCulture(string Culture, Action Body)
        {
            CultureInfo old = CultureInfo.CurrentUICulture;
            CultureInfo.CurrentUICulture = new CultureInfo(Culture);
            try
            {
                Body();
            }
            finally
            {
                // Restored in finally, so a failed assertion does not leave the changed culture on
                // the thread for later tests.
                CultureInfo.CurrentUICulture = old;
            }
        }

        [Theory]
        [InlineData("en-US", "Select color", "Current", "New", "OK", "Cancel")]
        [InlineData("zh-CN", "选择颜色", "当前", "新", "确定", "取消")]
        [InlineData("fr-FR", "Choisir une couleur", "Actuelle", "Nouvelle", "OK", "Annuler")]
        [InlineData("es-ES", "Elegir un color", "Actual", "Nueva", "Aceptar", "Cancelar")]
        public void LanguageLabelsFollowTheUiCulture(string Culture, string Select, string Current, string New, string Ok, string Cancel)
        {
            WithCulture(Culture, () =>
            {
                Assert.Equal(Select, Language.select_color);
                Assert.Equal(Current, Language.current_color);
                Assert.Equal(New, Language.new_color);
                Assert.Equal(Ok, Language.ok);
                Assert.Equal(Cancel, Language.cancel);
            });
        }

        [Fact]
        public void UnknownCultureFallsBackToEnglishAndUnknownKeyToTheKey()
        {
            // de-DE has no table of its own and must fall back to English text.
            WithCulture("de-DE", () =>
            {
                Assert.Equal("Select color", Tr.Get("SelectColor"));
                Assert.Equal("NoSuchKey", Tr.Get("NoSuchKey"));
            });
            // An unknown key comes back unchanged under a translated culture as well as under the
            // fallback.
            WithCulture("zh-CN", () => Assert.Equal("NoSuchKey", Tr.Get("NoSuchKey")));
        }

        [Fact]
        public void FormatFillsThePlaceholders()
        {
            WithCulture("en-US", () => Assert.Equal("640 × 480 px", Tr.Format("EditorImageSize", 640, 480)));
            WithCulture("zh-CN", () => Assert.Equal("添加 3 帧", Tr.Format("AddFrames", 3)));
        }

        public static IEnumerable<object[]> Translations()
        {
            yield return new object[] { "Chinese", Chinese.Texts };
            yield return new object[] { "French", French.Texts };
            yield return new object[] { "Spanish", Spanish.Texts };
        }

        [Theory]
        [MemberData(nameof(Translations))]
        public void EachTranslationHasEnglishKeysAndPlaceholders(string Name, Dictionary<string, string> Texts)
        {
            // Keys are sorted ordinally before comparing, so dictionary order is irrelevant. A
            // missing or extra key in either table fails.
            Assert.Equal(English.Texts.Keys.OrderBy(K => K, StringComparer.Ordinal),
                         Texts.Keys.OrderBy(K => K, StringComparer.Ordinal));
            foreach (KeyValuePair<string, string> Entry in English.Texts)
            {
                // Placeholders are compared as sets, so a translation may reorder them but may not
                // drop or add one.
                Assert.True(Placeholders(Entry.Value).SetEquals(Placeholders(Texts[Entry.Key])),
                            $"{Name} {Entry.Key}: \"{Texts[Entry.Key]}\" does not keep the placeholders of \"{Entry.Value}\"");
            }
        }

        private static HashSet<string> Placeholders(string Text)
            => new HashSet<string>(Regex.Matches(Text, @"\{\d+\}").Cast<Match>().Select(M => M.Value));
    }
}
