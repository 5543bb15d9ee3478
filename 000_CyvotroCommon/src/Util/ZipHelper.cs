using System.IO;
using System.IO.Compression;

namespace Cyvotro.Common.Util
{
    public static class ZipHelper
    {
        /// <summary>
        /// Writes a zip archive at destination holding the source file under its own name. An
        /// existing destination is replaced only when overwrite is set.
        /// </summary>
        public static void CompressFile(string source, string destination, bool overwrite)
        {
            using (var output = new FileStream(destination, overwrite ? FileMode.Create : FileMode.CreateNew))
            using (var archive = new ZipArchive(output, ZipArchiveMode.Create))
            using (var input = File.OpenRead(source))
            using (var entry = archive.CreateEntry(Path.GetFileName(source)).Open())
            {
                input.CopyTo(entry);
            }
        }
    }
}
