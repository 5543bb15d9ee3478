using System;

namespace Cyvotro.Common.IO
{
    /// <summary>
    /// Where a backup is written; the flags combine to write to both places.
    /// </summary>
    [Flags]
    public enum BackupFileLocations
    {
        Internal = 1,
        External = 2
    }
}
