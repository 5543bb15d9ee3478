/*
 * Event payload carrying one error string, fixed at construction since Error has no setter.
 */
using System;

namespace Cyvotro.Common.Devices.Services
{
    public class TvaErrorEventArgs : EventArgs
    {
        public string Error { get; }

        public TvaErrorEventArgs(string error)
        {
            Error = error;
        }

    }
}
