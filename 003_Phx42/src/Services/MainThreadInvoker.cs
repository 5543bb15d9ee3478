/*
 * Runs work on the Xamarin.Forms main thread when called from any thread, and returns tasks that
 * finish only when that work finishes.
 */
namespace Phx42.Services
{
    using System;
    using System.Threading.Tasks;

    using Xamarin.Forms;

    using Action = System.Action;

    public class MainThreadInvoker : IMainThreadInvoker
    {
        public Task<T> BeginInvoke<T>(Func<Task<T>> taskFunc)
        {
            // The completion source turns the fire-and-forget dispatch into an awaitable task, so
            // the caller's task completes after taskFunc's task does, not when the dispatch is
            // queued.
            var tcs = new TaskCompletionSource<T>();
            Device.BeginInvokeOnMainThread(
            async () =>
                {
                    // If taskFunc throws, the returned task faults with its exception.
                    try
                    {
                        tcs.SetResult(await taskFunc.Invoke());
                    }
                    catch (Exception e)
                    {
                        tcs.SetException(e);
                    }
                });
            return tcs.Task;
        }

        public Task BeginInvoke(Func<Task> taskFunc)
        {
            // The bool completion source is used only to signal completion; its true result is
            // hidden because the method returns it as a plain Task.
            var tcs = new TaskCompletionSource<bool>();
            Device.BeginInvokeOnMainThread(
                async () =>
                    {
                        try
                        {
                            await taskFunc.Invoke();
                            tcs.SetResult(true);
                        }
                        catch (Exception e)
                        {
                            tcs.SetException(e);
                        }
                    });
            return tcs.Task;
        }


        /// <summary>
        /// No task is returned, so the caller cannot tell when the action runs or whether it
        /// throws.
        /// </summary>
        public void BeginInvoke(Action action)
        {
            Device.BeginInvokeOnMainThread(action);
        }
    }
}
