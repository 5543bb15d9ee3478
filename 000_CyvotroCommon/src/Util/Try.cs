using System;
using System.Threading;

namespace Cyvotro.Common.Util
{
    public static class Try
    {
        /// <summary>
        /// Runs action up to count times, waiting delay after each failure. The last failure is
        /// rethrown, so the caller sees it once every try has failed.
        /// </summary>
        public static void Retry(Action action, int count, TimeSpan delay)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch when (attempt < count)
                {
                    Thread.Sleep(delay);
                }
            }
        }
    }

    public static class TryUtils
    {
        /// <summary>
        /// Try.Retry without a pause between the tries.
        /// </summary>
        public static void Retry(Action action, int times) => Try.Retry(action, times, TimeSpan.Zero);
    }
}
