using System;
using System.IO;
using Cyvotro.Common.IO;
using Cyvotro.Common.Services;
using Phx42.Services;

namespace Phx42.Droid.Services
{
    /// <summary>
    /// Writes the app log to a file of the day (yyyyMMdd_phx42App.log) in the file manager's log
    /// folder, one line an entry, tagged with the site once one is set.
    /// </summary>
    public class LoggingService : ILoggingService, IAppLogger
    {
        private readonly IFileManager fileManager;
        private readonly object fileLock = new object();
        private string site;

        public LoggingService(IFileManager fileManager)
        {
            this.fileManager = fileManager;
            if (!fileManager.DirectoryExists(fileManager.LogDirectory))
            {
                fileManager.CreateDirectory(fileManager.LogDirectory);
            }

            AppLogFilePath = Path.Combine(fileManager.LogDirectory, DateTime.Now.ToString("yyyyMMdd") + "_phx42App.log");
        }

        public string AppLogFilePath { get; }

        public void SetSite(string site)
        {
            this.site = site;
        }

        public void Info(string message) => Write("INFO", message);

        public void Warn(string message) => Write("WARN", message);

        public void Error(string message) => Write("ERROR", message);

        public void Error(Exception exception) => Write("ERROR", exception?.ToString());

        public void Error(string message, Exception exception) => Write("ERROR", message + " " + exception);

        /// <summary>
        /// Every entry is written as it comes, so nothing is left waiting.
        /// </summary>
        public void Flush()
        {
        }

        private void Write(string level, string message)
        {
            lock (fileLock)
            {
                fileManager.AppendToFile(AppLogFilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} [{site}] {message}");
            }
        }
    }
}
