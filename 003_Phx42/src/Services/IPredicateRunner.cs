/*
 * Runs a bool predicate under a timeout in milliseconds and returns a bool result.
 */
using System;

namespace Phx42.Services
{
    public interface IPredicateRunner
    {
        bool LoopUntilTrue(Func<bool> predicate, int timeoutMilliseconds);
    }
}
