using System.Runtime.InteropServices;

namespace Cyvotro.Common.Devices
{
    /// <summary>
    /// A specialized structure for sending ignite commands to the TVA. 
    /// https://msdn.microsoft.com/en-us/library/system.runtime.interopservices.structlayoutattribute(v=vs.110).aspx
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = MemoryConstants.METER_STRUCTURE_SIZE)]
    public struct IgniteParams
    {
        /// <summary>
        /// Explicit offsets fix each field's byte position, so reordering declarations does not
        /// change the wire layout.
        /// </summary>
        [FieldOffset(0)]
        public byte nSyncCode;

        // Number of bytes - Field Offsets
        [FieldOffset(1)]
        public byte nLengthBytes;

        [FieldOffset(2)]
        public byte nCmdID;  //	CMD_IGNITE	

        [FieldOffset(3)]
        public byte nID;	// [1:2}

        /// <summary>
        /// One byte, so durations above 255 seconds cannot be expressed.
        /// </summary>
        [FieldOffset(4)]
        public byte nDurationSec;
    };
}
