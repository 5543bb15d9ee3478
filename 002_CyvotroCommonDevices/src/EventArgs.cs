using System;
using System.Collections.Generic;

namespace Cyvotro.Common.Devices
{
    /// <summary>
    /// One poll of a unit: its readings by key (see PropertySelector) and its PPM.
    /// </summary>
    public class DataPolledEventArgs : EventArgs
    {
        public DataPolledEventArgs(Dictionary<string, string> phxProperties, float ppm)
        {
            PhxProperties = phxProperties;
            Ppm = ppm;
        }

        public Dictionary<string, string> PhxProperties { get; }

        public float Ppm { get; }
    }

    public class ErrorEventArgs : EventArgs
    {
    }

    public class UpdateFirmwareEventArgs : EventArgs
    {
        public string Message { get; set; }
    }

    /// <summary>
    /// Progress of reading a unit's logs, as a fraction from 0 to 1.
    /// </summary>
    public class GetLogsProgressEventArgs : EventArgs
    {
        public double Progress { get; set; }
    }

    public class WriteFlashProgressEventArgs : EventArgs
    {
        public WriteFlashProgressEventArgs(int progress)
        {
            Progress = progress;
        }

        public int Progress { get; }
    }

    public class ReadFlashProgressEventArgs : EventArgs
    {
    }
}
