namespace Cyvotro.Common.Devices
{
    public static class MemoryConstants
    {
        /// <summary>
        /// Byte size of every fixed-size command structure sent to a meter.
        /// </summary>
        public const int METER_STRUCTURE_SIZE = 64;
    }
}
