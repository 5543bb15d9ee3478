using System.Runtime.InteropServices;

namespace Cyvotro.Common.Devices
{
    /// <summary>
    /// A specialized structure for sending solenoid control commands to the TVA. 
    /// https://msdn.microsoft.com/en-us/library/system.runtime.interopservices.structlayoutattribute(v=vs.110).aspx
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = MemoryConstants.METER_STRUCTURE_SIZE)]
    public struct SolenoidControlParams
    {
        [FieldOffset(0)]
        public byte nSyncCode;

        // Number of bytes - Field Offsets
        [FieldOffset(1)]
        public byte nLengthBytes;

        [FieldOffset(2)]
        public byte nCmdID;  //	CMD_SOLENOID_CONROL	

        /// <summary>
        /// The trailing comment maps 1 to 4 as Vent1, Vent2, FID, Heater.
        /// </summary>
        [FieldOffset(3)]
        public byte nID;	// [1...4} = (Vent1 Vent2 FID HEATER )

        /// <summary>
        /// Sits right after the ID at offset 4, within the shared fixed structure size.
        /// </summary>
        [FieldOffset(4)]
        public byte nPower;
    };
}
