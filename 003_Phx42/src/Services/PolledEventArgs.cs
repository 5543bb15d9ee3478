/*
 * Event data holding the time a poll fired, settable by any caller.
 */
namespace Phx42.Services
{
    using System;

    public class PolledEventArgs : EventArgs
    {
        public DateTime PollTime { get; set; }
    }
}
