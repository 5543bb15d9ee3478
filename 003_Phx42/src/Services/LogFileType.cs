/*
 * The explicit numbers keep each log type's value fixed even if the members are reordered.
 */
namespace Phx42.Services
{
    public enum LogFileType
    {
        Firmware = 0,
        Readings = 1,
        Status = 2,
        CalXApp = 3,
        Phx42App = 4
    }
}
