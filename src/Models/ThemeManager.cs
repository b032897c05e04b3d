using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

namespace Tao.Models
{
    /// <summary>
    /// Switches the app's color theme at runtime by reloading the merged dictionaries,
    /// which picks up the colors-only XAML dictionary (Style/Theme.&lt;name&gt;.xaml).
    /// </summary>
    public static class ThemeManager
    {
        public const string Default = "Default";
        public const string Mono = "Mono";

        /// <summary>Every available theme, in settings-menu order.</summary>
        public static string[] Themes { get; } = { Default, Mono };

        public static string Current { get; private set; } = Default;

        /// <summary>Display name of a theme, for the settings menu.</summary>
        public static string DisplayName(string theme) =>
            Tr.Get(theme == Mono ? "ThemeMono" : "ThemeDefault");

        /// <summary>
        /// XAML file holding the current theme's color resources.
        /// </summary>
        internal static string ColorsFile =>
            Current == Mono ? "Theme.Mono.xaml" : "Theme.Default.xaml";

        /// <summary>Switches the app to the given theme. Unknown names fall back to <see cref="Default"/>.</summary>
        public static void Apply(string theme)
        {
            // Null or unknown names also fall back to Default, since Contains compares with
            // ordinal string equality.
            if (!Themes.Contains(theme))
            {
                theme = Default;
            }

            if (theme == Current)
            {
                return;
            }

            Collection<ResourceDictionary> dictionaries = Application.Current.Resources.MergedDictionaries;
            // Sources are captured before Current changes so that Reload can rebuild exactly the
            // same list of dictionaries.
            var previous = dictionaries.Select(m => m.Source).ToList();

            // Current must be set before Reload because each ThemeColors entry reads ColorsFile in
            // its constructor.
            Current = theme;
            try
            {
                Reload(dictionaries, previous);
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.TraceWarning("Theme '" + theme + "' failed: " + e);
                // The fallback reload is not guarded, so if the Default theme also fails to load,
                // the exception reaches the caller.
                Current = Default;
                Reload(dictionaries, previous);
            }
        }

        private static void Reload(Collection<ResourceDictionary> dictionaries, List<System.Uri> sources)
        {
            // Clearing and re-adding forces every dictionary to be created again, including
            // ThemeColors. Entries with no Source are re-added as empty dictionaries.
            dictionaries.Clear();
            foreach (System.Uri source in sources)
            {
                dictionaries.Add(new ResourceDictionary { Source = source });
            }
        }
    }

    /// <summary>
    /// XAML alias for the colors-only theme dictionary, loading the file for
    /// <see cref="ThemeManager.Current"/> when it is created.
    /// </summary>
    public class ThemeColors : ResourceDictionary
    {
        public ThemeColors()
        {
            // Set in the constructor, so the theme is fixed when the dictionary is created; later
            // changes to Current take effect only after ThemeManager reloads.
            Source = new System.Uri("pack://application:,,,/VideoSnapshotsGenius;component/Style/"
                                    + ThemeManager.ColorsFile, System.UriKind.Absolute);
        }
    }
}
