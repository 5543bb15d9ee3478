/*
 * Gives shared code three folder paths, for data, logs and the local app database, and plain calls
 * to test, create, read, write, append to, list and delete files and directories. No behaviour is
 * defined here; an implementation supplies it all.
 */
namespace Cyvotro.Common.IO
{
    /// <summary>
    /// The app's folders and the file operations shared code needs.
    /// </summary>
    public interface IFileManager
    {
        string DataDirectory { get; }

        string LogDirectory { get; }

        string LocalAppDatabaseDirectory { get; }

        bool FileExists(string filePath);

        bool DirectoryExists(string directoryPath);

        void CreateFile(string filePath);

        void CreateDirectory(string directoryPath);

        void AppendToFile(string filePath, string contents);

        void DeleteFile(string filePath);

        string[] GetFiles(string path);

        string ReadAllText(string filePath);

        void WriteAllText(string filePath, string text);

        float GetStorageUsedPercentage(string path);
    }
}
