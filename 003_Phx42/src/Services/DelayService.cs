/*
 * Blocks the calling thread, either for a fixed time or while firing a handler after each tick
 * until a total time passes or a DelayCancellationToken is cancelled.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Phx42.Services
{
	public class DelayService : IDelayService
	{
		public void Delay(int milliseconds)
		{
			Task.Delay(milliseconds).Wait();
		}

		public void DelayTick(int millisecondsDelay, int millisecondsTick, Action tickHandler, DelayCancellationToken token = null)
		{
			token = token ?? new DelayCancellationToken();
			var watch = new Stopwatch();
			watch.Start();
			while (watch.ElapsedMilliseconds < millisecondsDelay)
			{
				var tickWatch = new Stopwatch();
				tickWatch.Start();
				while (tickWatch.ElapsedMilliseconds < millisecondsTick)
				{
					if (token.IsCancelled)
					{
						break;
					}
					Task.Delay(1).Wait(); //don't block just allow cancel
				}
				if (token.IsCancelled)
				{
					break;
				}
				tickWatch.Stop();
				// The handler is started on the thread pool and not awaited, so the ticks never
				// wait on it; with a delay of 1000 and a tick of 300, it fires near 300, 600, 900
				// and 1200 ms.
				Task.Run(() => tickHandler());
			}
			watch.Stop();
		}
	}

	public class DelayCancellationToken
	{
		public bool IsCancelled { get; protected set; }

		public void Cancel()
		{
			this.IsCancelled = true;
		}
	}
}
