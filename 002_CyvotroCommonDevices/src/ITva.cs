/*
 * Contract for driving a TVA device: callers subscribe to its error and polled-data events, set
 * user, site and application strings and a shutdown flag, and send button presses, ignition or raw
 * commands before reading back the last message.
 */
using Cyvotro.Common.Devices.Services;
using System;

namespace Cyvotro.Common.Devices
{
    /// <summary>
    /// Represents a TVA device.
    /// </summary>
    public interface ITva
    {
        event EventHandler<TvaErrorEventArgs> TvaError;
        event EventHandler<ErrorEventArgs> Error;
        event EventHandler<DataPolledEventArgs> DataPolled;
        string User { get; set; }
        string Site { get; set; }
        string Application { get; set; }
        bool ShutdownNow { get; set; }

        void WriteExceptionToLog(Exception exception);
        void WriteToLog(string contents);
        void PressNextButton();
        void PressSelectButton();
        void Ignite();
        void Command(string cmd);
        TvaMessage GetLastMessage();
    }
}
