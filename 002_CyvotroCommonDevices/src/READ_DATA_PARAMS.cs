/*
 * Fixed-size explicit layout for a read-data request that carries only three header bytes: sync
 * code, length and command ID.
 */
using System.Runtime.InteropServices;

namespace Cyvotro.Common.Devices
{
    [StructLayout(LayoutKind.Explicit, Size = MemoryConstants.METER_STRUCTURE_SIZE)]
    public struct READ_DATA_PARAMS
    {
        [FieldOffset(0)]
        public byte nSyncCode;

        // Number of bytes - Field Offsets
        [FieldOffset(1)]
        public byte nLengthBytes;

        [FieldOffset(2)]
        public byte nCmdID;  //	CMD_GET_PUMP_SAMPLES
    }
}
