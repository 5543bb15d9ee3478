/*
 * Fixed-size explicit layout for a closed-loop pump command, so its fields sit at set byte
 * offsets.
 */
using System.Runtime.InteropServices;

namespace Cyvotro.Common.Devices
{
    [StructLayout(LayoutKind.Explicit, Size = MemoryConstants.METER_STRUCTURE_SIZE)]
    public struct PumpClosedLoop
    {
        [FieldOffset(0)]
        public byte nSyncCode;//	byte //0
        [FieldOffset(1)]
        public byte nLengthBytes;//	byte//1
        [FieldOffset(2)]
        public byte nCmdID; //	byte// CMD_PUMP_CLOSEDLOOP//2
        [FieldOffset(3)]
        public byte enable; //	byte// 3 [0,1]
        /// <summary>
        /// Target pressure in hundredths of PSI, so 12.5 PSI is stored as 1250 in bytes 4 and 5.
        /// </summary>
        [FieldOffset(4)]
        public short target_hPSI; //	short[in 100xPSI]//[4:5]	
    }
}
