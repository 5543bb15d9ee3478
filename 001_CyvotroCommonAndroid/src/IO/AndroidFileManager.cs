/*
 * Supplies Android storage locations and file operations behind IFileManager. Directory properties
 * compute default paths on first read and keep them unless a setter overrides them. Constructing
 * an instance at once creates the master database folder and may copy a legacy database into it.
 * Backup methods write a payload or file into the internal documents backup folder, an app folder
 * on removable storage, or both, creating folders on the way; CleanBackupLocations later deletes
 * files chosen by a predicate and prunes empty subfolders. The remaining methods are thin wrappers
 * over System.IO, StatFs and SHA-1.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Android.Content;
using Android.OS;
using Cyvotro.Common.IO;
using Environment = Android.OS.Environment;
using SearchOption = System.IO.SearchOption;

namespace Cyvotro.Common.Android.IO
{
    public class AndroidFileManager : IFileManager
    {
        /// <summary>
        /// Cache fields for the lazily built directory properties below; null means not yet
        /// computed, so assigning null through a setter makes the next read recompute the default.
        /// </summary>
        string dataDirectory;
        string logDirectory;
        string databaseDirectory;
        string localAppDirectory;

        /// <summary>
        /// Defaults to the Databases folder under LocalAppDirectory. This is a different folder
        /// from InternalDatabaseDirectory (Database, singular), which MasterLocalDatabasePath uses
        /// and which this setter does not affect.
        /// </summary>
        public string LocalAppDatabaseDirectory
        {
            get
            {
                if (databaseDirectory == null)
                {
                    databaseDirectory = Path.Combine(LocalAppDirectory, "Databases");
                }

                return databaseDirectory;
            }
            set => databaseDirectory = value;
        }

        /// <summary>
        /// Resolved once from the LocalApplicationData special folder and cached.
        /// LocalAppDatabaseDirectory caches its value from it at first read, while
        /// InternalDatabaseDirectory and MasterLocalDatabasePath follow it on every read.
        /// </summary>
        public string LocalAppDirectory
        {
            get
            {
                if (localAppDirectory == null)
                {
                    localAppDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
                }
                return localAppDirectory;
            }
            set => localAppDirectory = value;
        }

        /// <summary>
        /// Defaults to the public Documents folder on shared external storage, read once and
        /// cached; LogDirectory derives from it.
        /// </summary>
        public string DataDirectory
        {
            get
            {
                if (dataDirectory == null)
                {
                    dataDirectory = Environment.GetExternalStoragePublicDirectory(Environment.DirectoryDocuments).AbsolutePath;
                }
                return dataDirectory;
            }
            set => dataDirectory = value;
        }

        /// <summary>
        /// The setter replaces the derived path outright, so a value set here also wins over any
        /// later DataDirectory change.
        /// </summary>
        public string LogDirectory
        {
            get
            {
                if (logDirectory == null)
                {
                    // Fixed from DataDirectory at first read, so changing DataDirectory afterwards
                    // does not move it. E.g. Documents/CyvoTro/Logs.
                    logDirectory = Path.Combine(Path.Combine(DataDirectory, "CyvoTro"), "Logs");
                }
                return logDirectory;
            }
            set => logDirectory = value;
        }

        /// <summary>
        /// Environment.DirectoryDocuments exists only from API 19 (KitKat), so older devices fall
        /// back to the MyDocuments special folder. Nothing is cached: each call queries the
        /// platform again, and InternalBackupDirectory is built on it.
        /// </summary>
        public static string GetVersionSafeDocumentsDirectory ()
        {
            return global::Android.OS.Build.VERSION.SdkInt >= global::Android.OS.BuildVersionCodes.Kitkat ? 
                Environment.GetExternalStoragePublicDirectory(Environment.DirectoryDocuments).AbsolutePath 
                : System.Environment.GetFolderPath( System.Environment.SpecialFolder.MyDocuments);
        }

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="AndroidFileManager"/> class.
        /// </summary>
        public AndroidFileManager()
        {
            // Construction does file work, creating the master database folder and possibly
            // copying a legacy database, so IO errors surface from the constructor.
            CheckMasterLocation();
        }

        /// <summary>
        /// Moves the master database to its current place on first run. The old file in MyDocuments
        /// is copied only when the new path has no file yet, so an existing database is never
        /// replaced, and the old file stays where it was.
        /// </summary>
        void CheckMasterLocation()
        {
            var oldMasterLocation = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), "MasterDatabase.sqlite");
            // Strips the file name to get the folder, e.g. .../Database/MasterDatabase.sqlite
            // becomes .../Database/ with its trailing separator.
            var parentDirectory = MasterLocalDatabasePath.Replace(Path.GetFileName(MasterLocalDatabasePath), "");
            if (!DirectoryExists(parentDirectory))
            {
                CreateDirectory(parentDirectory);
            }

            if (!FileExists(MasterLocalDatabasePath))
            {
                if (FileExists(oldMasterLocation))
                {
                    this.CopyFile(oldMasterLocation, MasterLocalDatabasePath);
                }
            }
        }


        #endregion

        #region IFileManager Methods
        /// <summary>
        /// Files the exists.
        /// </summary>
        /// <returns><c>true</c>, if exists was filed, <c>false</c> otherwise.</returns>
        /// <param name="filePath">File path.</param>
        public bool FileExists(string filePath)
        {
            return File.Exists(filePath);
        }

        /// <summary>
        /// Directories the exists.
        /// </summary>
        /// <returns><c>true</c>, if exists was directoryed, <c>false</c> otherwise.</returns>
        /// <param name="directoryPath">Directory path.</param>
        public bool DirectoryExists(string directoryPath)
        {
            return Directory.Exists(directoryPath);
        }

        /// <summary>
        /// Creates the file.
        /// </summary>
        /// <param name="filePath">File path.</param>
        public void CreateFile(string filePath)
        {
            // File.Create makes an empty file or truncates an existing one to zero length; the
            // stream is closed at once so no handle stays open.
            var fs = File.Create(filePath);
            fs.Close();
            fs.Dispose();
        }

        /// <summary>
        /// Creates the directory.
        /// </summary>
        /// <param name="directoryPath">Directory path.</param>
        public void CreateDirectory(string directoryPath)
        {
            Directory.CreateDirectory(directoryPath);
        }

        /// <summary>
        /// Appends to file.
        /// </summary>
        /// <param name="filePath">File path.</param>
        /// <param name="contents">Contents.</param>
        public void AppendToFile(string filePath, string contents)
        {
            // AppendText creates the file if it is missing, and WriteLine adds a line terminator
            // after each call's contents.
            using (var file = File.AppendText(filePath))
            {
                file.WriteLine(contents);
            }
        }

        /// <summary>
        /// Computed on every read from LocalAppDirectory; this is the folder that holds
        /// MasterLocalDatabasePath.
        /// </summary>
        public string InternalDatabaseDirectory  => Path.Combine(LocalAppDirectory, "Database");

        /// <summary>
        /// Recomputed on each read. Path.Combine returns a path or throws, never null, so the null
        /// checks in the backup methods only matter for ExternalBackupDirectory.
        /// </summary>
        public string InternalBackupDirectory => Path.Combine(GetVersionSafeDocumentsDirectory(), "CyvoTro");
        
        /// <summary>
        /// Picks the first app-specific files folder whose lower-cased path is non-blank, does not
        /// contain emulat, and contains sdcard or freedom, then returns its parent. E.g.
        /// /storage/sdcard1/Android/data/pkg/files gives /storage/sdcard1/Android/data/pkg. If no
        /// folder matches, FirstOrDefault yields null, the ?. keeps it null, and
        /// GetDirectoryName(null) returns null, which the backup methods treat as no external
        /// location. It is re-evaluated on every read.
        /// </summary>
        public string ExternalBackupDirectory
        {
            get
            {
                return Path.GetDirectoryName(global::Android.App.Application.Context.GetExternalFilesDirs(null)
                    .FirstOrDefault(dir => !string.IsNullOrWhiteSpace(dir?.AbsolutePath) && !dir.AbsolutePath.ToLowerInvariant().Contains("emulat")
                                                    && (dir.AbsolutePath.ToLowerInvariant().Contains("sdcard") || dir.AbsolutePath.ToLowerInvariant().Contains("freedom")))
                    ?.AbsolutePath);
            }
        }


        /// <summary>
        /// Lists only the top-level files of path, each prefixed with path.
        /// </summary>
        public string[] GetFiles(string path) => Directory.GetFiles(path);


        /// <summary>
        /// Writes all bytes.
        /// </summary>
        /// <param name="filePath">File path.</param>
        /// <param name="contents">Contents.</param>
        public void WriteAllBytes(string filePath, byte[] contents)
        {
            File.WriteAllBytes(filePath, contents);
        }

        /// <summary>
        /// Reads all bytes.
        /// </summary>
        /// <returns>The all bytes.</returns>
        /// <param name="filePath">File path.</param>
        public byte[] ReadAllBytes(string filePath)
        {
            return File.ReadAllBytes(filePath);
        }

        /// <summary>
        /// Writes all text.
        /// </summary>
        /// <param name="filePath">File path.</param>
        /// <param name="text">Text.</param>
        public void WriteAllText(string filePath, string text)
        {
            File.WriteAllText(filePath, text);
        }

        /// <summary>
        /// Reads all text.
        /// </summary>
        /// <returns>The all text.</returns>
        /// <param name="filePath">File path.</param>
        public string ReadAllText(string filePath)
        {
            return File.ReadAllText(filePath);
        }

        /// <summary>
        /// Copies the file.
        /// </summary>
        /// <param name="sourcePath">Source path.</param>
        /// <param name="destinationPath">Destination path.</param>
        /// <param name="overwrite">If set to <c>true</c> overwrite.</param>
        public void CopyFile(string sourcePath, string destinationPath, bool overwrite = true)
        {
            File.Copy(sourcePath, destinationPath, overwrite);
        }

        /// <summary>
        /// Deletes the file.
        /// </summary>
        /// <param name="filePath">File path.</param>
        public void DeleteFile(string filePath)
        {
            if (FileExists(filePath))
            {
                File.Delete(filePath);
            }
        }

        /// <summary>
        /// Moves the file.
        /// </summary>
        /// <param name="sourcePath">Source path.</param>
        /// <param name="destinationPath">Destination path.</param>
        public void MoveFile(string sourcePath, string destinationPath)
        {
            File.Move(sourcePath, destinationPath);
        }

        /// <summary>
        /// Gets the file hash.
        /// </summary>
        /// <returns>The file hash.</returns>
        /// <param name="filePath">File path.</param>
        public string GetFileHash(string filePath)
        {
            using (var sha1 = new SHA1CryptoServiceProvider())
            using (var fs = OpenRead(filePath))
            {
                // The 20-byte SHA-1 digest becomes 40 uppercase hex digits once BitConverter's
                // dashes are removed. The file is opened through OpenRead, which yields null for a
                // missing file.
                return BitConverter.ToString(sha1.ComputeHash(fs)).Replace("-", "");
            }
        }

        /// <summary>
        /// Built from InternalDatabaseDirectory on each read; CheckMasterLocation ensures its
        /// folder exists at construction.
        /// </summary>
        public string MasterLocalDatabasePath  => Path.Combine(InternalDatabaseDirectory, "MasterDatabase.sqlite");

        /// <summary>
        /// Writes to both locations by default, external first. A requested location whose
        /// directory is null is skipped without error, and an existing file of the same name is
        /// overwritten. filename may contain subfolders, and these are created.
        /// </summary>
        public void BackupAllBytes(byte[] contents, string filename
            , BackupFileLocations backupFileLocations = (BackupFileLocations.Internal | BackupFileLocations.External))
           
        {
            if (backupFileLocations.HasFlag(BackupFileLocations.External) && ExternalBackupDirectory != null)
            {
                var destinationPath = Path.Combine(ExternalBackupDirectory, filename);
                CreateBackupDirectoryIfNeeded(destinationPath);
                File.WriteAllBytes(destinationPath, contents);
            }

            if (backupFileLocations.HasFlag(BackupFileLocations.Internal) && InternalBackupDirectory != null)
            {
                var destinationPath = Path.Combine(InternalBackupDirectory, filename);

                CreateBackupDirectoryIfNeeded(destinationPath);

                File.WriteAllBytes(destinationPath, contents);
            }
        }

        /// <summary>
        /// Same flow as BackupAllBytes, but for text, and the caller must name the locations.
        /// </summary>
        public void BackupAllText(string text, string filename, BackupFileLocations backupFileLocations)
        {
            if (backupFileLocations.HasFlag(BackupFileLocations.External) && ExternalBackupDirectory != null)
            {
                var destinationPath = Path.Combine(ExternalBackupDirectory, filename);
                CreateBackupDirectoryIfNeeded(destinationPath);
                File.WriteAllText(destinationPath, text);
            }

            if (backupFileLocations.HasFlag(BackupFileLocations.Internal) && InternalBackupDirectory != null)
            {
                var destinationPath = Path.Combine(InternalBackupDirectory, filename);

                CreateBackupDirectoryIfNeeded(destinationPath);

                File.WriteAllText(destinationPath, text);
            }
        }

        /// <summary>
        /// Defaults to the internal location only, with compression on. Unlike the other backup
        /// methods, asking for External when no external folder exists throws before anything is
        /// written, so the internal copy is not made either. The overwrite flag is used only on the
        /// uncompressed File.Copy path.
        /// </summary>
        public void BackupFile(string sourcePath, string filename = null, BackupFileLocations backupFileLocations = (BackupFileLocations.Internal), bool overwrite = true, bool compress = true)
        {
            // Path.GetFileName returns null only for a null path, so this check catches a null
            // sourcePath when no filename is given.
            var fn = filename ?? Path.GetFileName(sourcePath);
            if (fn == null)
            {
                throw new Exception("Source path must be a file.");
            }

            if (backupFileLocations.HasFlag(BackupFileLocations.External))
            {
                if (ExternalBackupDirectory == null)
                {
                    throw new Exception("Cannot backup to external directory:  Directory is null");
                }

                var destinationPath = Path.Combine(ExternalBackupDirectory, fn);
                CreateBackupDirectoryIfNeeded(destinationPath);
                if (compress)
                {
                    Util.ZipHelper.CompressFile(sourcePath, destinationPath, true);
                }
                else
                {
                    File.Copy(sourcePath, destinationPath, overwrite);
                }
            }

            // Runs even when the external branch above has run, so one call can place the file in
            // both locations.
            if (backupFileLocations.HasFlag(BackupFileLocations.Internal) && InternalBackupDirectory != null)
            {
                var destinationPath = Path.Combine(InternalBackupDirectory, fn);
                
                CreateBackupDirectoryIfNeeded(destinationPath);
                if (compress)
                {
                    Util.ZipHelper.CompressFile(sourcePath, destinationPath, true);
                }
                else
                {
                    File.Copy(sourcePath, destinationPath, overwrite);
                }
            }
        }

        /// <summary>
        /// Cleans the backup locations of all passed predicate results
        /// </summary>
        /// <param name="selector"></param>
        public void CleanBackupLocations(Func<string, bool> selector
            , BackupFileLocations backupFileLocations =
                BackupFileLocations.Internal, bool ignoreExceptions = false)
        {
            // External is cleaned before Internal, and each location is pruned of empty subfolders
            // after its files are deleted. Selector exceptions are not caught; ignoreExceptions
            // only suppresses failures of individual deletes.
            if (backupFileLocations.HasFlag(BackupFileLocations.External) && ExternalBackupDirectory != null)
            {
                CleanBackupLocation(ExternalBackupDirectory, selector, ignoreExceptions);
                PruneDirectoryTree(ExternalBackupDirectory);
            }
            
            if (backupFileLocations.HasFlag(BackupFileLocations.Internal) && InternalBackupDirectory != null)
            {
                CleanBackupLocation(InternalBackupDirectory, selector, ignoreExceptions);
                PruneDirectoryTree(InternalBackupDirectory);
            }
        }

        /// <summary>
        /// Depth-first: the files of path are tested and deleted first, in sorted order, then each
        /// subfolder is handled the same way. The selector gets each file's full path, e.g. a
        /// predicate f =&gt; f.EndsWith(".zip") removes every zip file in the tree.
        /// </summary>
        private void CleanBackupLocation(string path, Func<string, bool> selector, bool ignoreExceptions = false)
        {
            foreach (var f in Directory.GetFiles(path).OrderBy(f=>f))
            {
                if (selector(f))
                {
                    try
                    {
                        DeleteFile(f);
                    }
                    catch
                    {
                        // With ignoreExceptions set, the failed file is left and the loop moves to
                        // the next one; otherwise the first failure stops the walk and propagates.
                        if (!ignoreExceptions) throw;
                    }
                }
            }

            foreach (var d in Directory.GetDirectories(path).OrderBy(d=>d))
            {
                CleanBackupLocation(d, selector, ignoreExceptions);
            }
        }

        /// <summary>
        /// Deletes each empty subfolder of path and descends into the non-empty ones; path itself
        /// is never deleted, so a backup root survives even when empty.
        /// </summary>
        private void PruneDirectoryTree(string path)
        {
            foreach (var d in Directory.GetDirectories(path))
            {
                if (IsDirectoryEmpty(d))
                {
                    Directory.Delete(d, true);
                }
                else
                {
                    PruneDirectoryTree(d);
                }
            }
        }

        /// <summary>
        /// Any file or subfolder counts, so a folder holding only empty subfolders is not empty.
        /// </summary>
        private bool IsDirectoryEmpty(string path) => !Directory.EnumerateFileSystemEntries(path).Any();

        /// <summary>
        /// Opens the write.
        /// </summary>
        /// <returns>The write.</returns>
        /// <param name="filePath">File path.</param>
        public Stream OpenWrite(string filePath)
        {
            // Removes any existing file first, then creates a new one; the caller owns the
            // returned stream and must dispose it.
            DeleteFile(filePath);

            return File.Create(filePath);
        }

        /// <summary>
        /// Opens the read.
        /// </summary>
        /// <returns>The read.</returns>
        /// <param name="filePath">File path.</param>
        public Stream OpenRead(string filePath)
        {
            // Returns null instead of throwing for a missing file, so callers must check for null
            // and dispose a returned stream.
            return FileExists(filePath) ? File.OpenRead(filePath) : null;
        }

        /// <summary>
        /// StatFs reports on the filesystem that contains path. Used bytes count everything not
        /// available to the app, e.g. 128 GB total with 32 GB available gives 96 GB used.
        /// </summary>
        public long GetStorageUsedBytes(string path)
        {
            StatFs stat = new StatFs(path);
            return stat.TotalBytes- stat.AvailableBytes;
        }

        public long GetStorageAvailableBytes(string path)
        {
            StatFs stat = new StatFs(path);
            return stat.AvailableBytes;
        }

        public long GetStorageTotalBytes(string path)
        {
            StatFs stat = new StatFs(path);
            return stat.TotalBytes;
        }

        public float GetStorageUsedPercentage(string path)
        {
            // Returns a fraction, not a value scaled to 100: 96 GB used of 128 GB gives 0.75. The
            // cast makes the division floating-point, and each call builds StatFs twice.
            return (float) GetStorageUsedBytes(path) / GetStorageTotalBytes(path);
        }
        
        /// <summary>
        /// Takes a file path and ensures the folder chain that contains it exists.
        /// </summary>
        void CreateBackupDirectoryIfNeeded(string filePath)
        {
            
            var dirPath = Path.GetDirectoryName(filePath);
            CreateDirectoryIfNeeded(dirPath);
        }

        /// <summary>
        /// Recurses up to the root before creating, so folders appear top-down. For /a/b/c it
        /// visits /a/b, /a and /, stops when GetDirectoryName returns null at the root, then
        /// creates /a, /a/b and /a/b/c where missing.
        /// </summary>
        void CreateDirectoryIfNeeded(string dirPath)
        {
            var parent = Path.GetDirectoryName(dirPath);
            if (!string.IsNullOrWhiteSpace(parent))
            {
                CreateDirectoryIfNeeded(parent);
            }
            if (!Directory.Exists(dirPath))
            {
                Directory.CreateDirectory(dirPath);
            }
        }


        #endregion
    }
}
