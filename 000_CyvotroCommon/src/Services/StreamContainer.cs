using System.IO;

namespace Cyvotro.Common.Services
{
    /// <summary>
    /// The two directions of a connection to a device.
    /// </summary>
    public class StreamContainer
    {
        public Stream InputStream { get; set; }

        public Stream OutputStream { get; set; }
    }
}
