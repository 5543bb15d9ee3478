using System;
using System.Threading;

namespace Cyvotro.Common.Devices
{
    /// <summary>
    /// Calls back on a pool thread after dueTime, then every period (milliseconds), until
    /// disposed.
    /// </summary>
    public sealed class Timer : IDisposable
    {
        private readonly System.Threading.Timer timer;

        public Timer(TimerCallback callback, object state, int dueTime, int period)
        {
            timer = new System.Threading.Timer(callback, state, dueTime, period);
        }

        public void Dispose() => timer.Dispose();
    }
}
