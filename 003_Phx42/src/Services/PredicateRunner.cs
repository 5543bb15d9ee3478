/*
 * Checks a predicate in a tight loop with no pause until it returns true or the timeout passes,
 * and reports whether it succeeded.
 */
using System;
using System.Diagnostics;

namespace Phx42.Services
{
    public class PredicateRunner : IPredicateRunner
    {
        public bool LoopUntilTrue(Func<bool> predicate, int timeoutMilliseconds)
        {
            bool result = false;
            var timer = new Stopwatch();
            timer.Start();
            // Because the test is <=, a check can still run when the elapsed time equals the
            // timeout.
            while (timer.ElapsedMilliseconds <= timeoutMilliseconds)
            {
                if (predicate())
                {
                    result = true;
                    break;
                }
            }
            return result;
        }
    }
}
