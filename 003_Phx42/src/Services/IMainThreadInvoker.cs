/*
 * Runs an action or an async function on the main thread; the Task-returning overloads let callers
 * await the result.
 */
using System;
using System.Threading.Tasks;

namespace Phx42.Services
{
    public interface IMainThreadInvoker
    {
        Task<T> BeginInvoke<T>(Func<Task<T>> taskFunc);
        Task BeginInvoke(Func<Task> taskFunc);
        void BeginInvoke(Action action);
    }
}
