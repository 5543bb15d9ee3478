/*
 * Delays for a given number of milliseconds; DelayTick adds a tick interval, a tick handler and an
 * optional token that defaults to null.
 */
using System;

namespace Phx42.Services
{
    public interface IDelayService
    {
        void Delay(int milliseconds);
        void DelayTick(int millisecondsDelay, int millisecondsTick, Action tickHandler,
            DelayCancellationToken token = null);
    }
}
