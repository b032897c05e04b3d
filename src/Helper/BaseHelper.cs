using System.Diagnostics;

namespace Tao.Helper
{
    /// <summary>
    /// Small shell helpers.
    /// </summary>
    public static class BaseHelper
    {
        /// <summary>Opens Url in the default browser.</summary>
        public static void OpenUrl(string Url)
        {
            Process.Start(new ProcessStartInfo(Url) { UseShellExecute = true });
        }
    }
}
