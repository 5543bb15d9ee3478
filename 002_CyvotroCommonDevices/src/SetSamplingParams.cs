using System.Runtime.InteropServices;

namespace Cyvotro.Common.Devices
{
    /// <summary>
    /// A specialized structure for sending commands to change the sampling range to the TVA. 
    /// https://msdn.microsoft.com/en-us/library/system.runtime.interopservices.structlayoutattribute(v=vs.110).aspx
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = MemoryConstants.METER_STRUCTURE_SIZE)]
    public struct SetSamplingParams
    {
        /// <summary>
        /// Every command struct shares this sync, length, command-ID header at offsets 0 to 2.
        /// </summary>
        [FieldOffset(0)]
        public byte nSyncCode;

        // Number of bytes - Field Offsets
        [FieldOffset(1)]
        public byte nLengthBytes;

        [FieldOffset(2)]
        public byte nCmdID;  //	CMD_SPAN_SAMPLE_RANGE	

        /// <summary>
        /// The trailing comment gives the range as 1 or 2.
        /// </summary>
        [FieldOffset(3)]
        public byte nRange;	// [1:2}
    };
}
