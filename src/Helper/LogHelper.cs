using System;
using System.IO;

namespace Tao.Helper
{
    /// <summary>
    /// Writes errors to the program's log file in the user's application-data folder.
    /// </summary>
    public static class LogHelper
    {
        /// <summary>The log file: %AppData%\Video Snapshots Genius\log.txt.</summary>
        private static string LogFile
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                    App.SoftwareName, "log.txt");
            }
        }

        /// <summary>
        /// Appends the time, the type and the exception to the log. A failure to write is swallowed,
        /// so logging never breaks its caller.
        /// </summary>
        public static void WriteLog(Type Source, Exception Error)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogFile));
                File.AppendAllText(LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {Source?.FullName}{Environment.NewLine}{Error}{Environment.NewLine}{Environment.NewLine}");
            }
            catch (Exception)
            {
            }
        }
    }
}
