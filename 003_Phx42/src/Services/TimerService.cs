/*
 * Blocks the caller for the total time while a timer, created with a zero start delay and the
 * given period, calls the action; the timer is then disposed.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Phx42.Services
{
    public class TimerService : ITimerService
    {
        public void Run(int intervalMilliseconds, int totalTimeMilliseconds, Action action)
        {
            var sw = new Stopwatch();
            sw.Start();
            var timer = new Cyvotro.Common.Devices.Timer(o => action(), null, 0, intervalMilliseconds);
            while (sw.ElapsedMilliseconds <= totalTimeMilliseconds)
            {
                Task.Delay(10);
            }

            timer.Dispose();
        }
    }
}
