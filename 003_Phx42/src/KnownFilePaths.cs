/*
 * Builds file and folder paths from the directories an IFileManager reports, so every storage
 * location is spelled in one place. Path.Combine only joins the segments with the platform
 * separator; nothing here creates or checks anything on disk.
 */
using Cyvotro.Common.IO;
using System.IO;

namespace Phx42
{
    public static class KnownFilePaths
    {
        public static string GetLDARBypassFilePath(IFileManager fileManager)
        {
            return Path.Combine(fileManager.DataDirectory, "CyvoTro", "LdarBypass.txt");
        }

        /// <summary>
        /// Unlike the export and import folders, this one sits under the local app database
        /// directory, not the data directory.
        /// </summary>
        public static string GetSurveyComponentsDirectory(IFileManager fileManager)
        {
            return Path.Combine(fileManager.LocalAppDatabaseDirectory, "SurveyComponents");
        }

        public static string GetSurveyComponentsExportDirectory(IFileManager fileManager)
        {
            return Path.Combine(fileManager.DataDirectory, "CyvoTro", "SurveyComponents", "Export");
        }

        public static string GetSurveyComponentsImportDirectory(IFileManager fileManager)
        {
            return Path.Combine(fileManager.DataDirectory, "CyvoTro", "SurveyComponents", "Import");
        }
    }
}
