/*
 * Runs an action at a given interval over a total time, both given in milliseconds.
 */
using System;

namespace Phx42.Services
{
    public interface ITimerService
    {
        void Run(int intervalMilliseconds, int totalTimeMilliseconds, Action action);
    }
}
