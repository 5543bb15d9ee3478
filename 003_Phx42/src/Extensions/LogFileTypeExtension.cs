/*
 * Maps each of the five LogFileType members to a display label through an extension method, so
 * callers can write value.ToFriendlyName().
 */
using Phx42.Services;

namespace Phx42.Extensions
{
    public static class LogFileTypeExtension
    {
        public static string ToFriendlyName(this LogFileType logFileType)
        {
            switch (logFileType)
            {
                case LogFileType.Firmware:
                    return "FW Log";
                case LogFileType.Readings:
                    return "Readings Log";
                case LogFileType.Status:
                    return "Status Log";
                case LogFileType.CalXApp:
                    return "Calx App Log";
                case LogFileType.Phx42App:
                    return "phx42 App Log";
                // An enum variable can hold any integer of its underlying type, so a value such as
                // (LogFileType)7 lands here rather than throwing.
                default:
                    return "Incorrect log type";
            }
        }
    }
}
