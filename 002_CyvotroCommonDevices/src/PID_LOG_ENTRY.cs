using System;
using System.Runtime.InteropServices;

namespace Cyvotro.Common.Devices
{
    /// <summary>
    /// Sequential layout keeps the declared order of five 2-byte fields, giving a 10-byte entry.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct PID_LOG_ENTRY
    {
        /// <summary>
        /// Unsigned, unlike the four signed fields that follow.
        /// </summary>
        public UInt16 millisecond;  //	U16 //2 bytes
        public Int16 derivative;  //	I16 //2 bytes
        public Int16 p_error;     //	I16 //2 bytes
        public Int16 err_acc;   //I16 //2 bytes
        public Int16 pump_pwr;   //I16 //2 bytes
    };
}
