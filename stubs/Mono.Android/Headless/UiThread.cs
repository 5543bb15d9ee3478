// Part of the Android stand-in: the one UI thread (Android's main looper) with its queue, which
// Xamarin.Forms' BeginInvokeOnMainThread and timers, Android's Application.SynchronizationContext
// and the text screen all run on.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Headless
{
    public static class UiThread
    {
        static readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        static Thread thread;
        static long lastBusyTicks = DateTime.UtcNow.Ticks;
        static int running;

        public static SynchronizationContext Context { get; } = new UiSynchronizationContext();

        /// <summary>Set when work on the UI thread threw and nothing handled it: the app has crashed.</summary>
        public static Exception Crash { get; private set; }

        /// <summary>Run after each step that leaves the queue empty.</summary>
        public static event Action Idle;

        public static bool IsCurrent => Thread.CurrentThread == thread;

        public static void Start()
        {
            if (thread != null) return;
            thread = new Thread(Loop) { IsBackground = true, Name = "UI" };
            thread.Start();
        }

        public static void Post(Action action) => queue.Add(action);

        /// <summary>Runs the function on the UI thread and waits for its result.</summary>
        public static T Invoke<T>(Func<T> func)
        {
            if (IsCurrent) return func();
            T result = default;
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                Post(() =>
                {
                    try { result = func(); }
                    catch (Exception e) { error = e; }
                    finally { done.Set(); }
                });
                while (!done.Wait(100))
                    if (Crash != null) throw new InvalidOperationException("The app has crashed.", Crash);
            }
            if (error != null) throw error;
            return result;
        }

        /// <summary>True once the queue is empty and nothing has run for the given time.</summary>
        public static bool IsIdleFor(TimeSpan span) =>
            queue.Count == 0 && Volatile.Read(ref running) == 0 && DateTime.UtcNow.Ticks - Interlocked.Read(ref lastBusyTicks) >= span.Ticks;

        static void Loop()
        {
            SynchronizationContext.SetSynchronizationContext(Context);
            foreach (var action in queue.GetConsumingEnumerable())
            {
                if (Crash != null) continue;
                Volatile.Write(ref running, 1);
                try
                {
                    action();
                    if (queue.Count == 0) Idle?.Invoke();
                }
                catch (Exception e)
                {
                    var args = new global::Android.Runtime.RaiseThrowableEventArgs(e);
                    global::Android.Runtime.AndroidEnvironment.Raise(args);
                    if (!args.Handled) Crash = e;
                }
                Interlocked.Exchange(ref lastBusyTicks, DateTime.UtcNow.Ticks);
                Volatile.Write(ref running, 0);
            }
        }

        class UiSynchronizationContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => UiThread.Post(() => d(state));

            public override void Send(SendOrPostCallback d, object state) => Invoke(() => { d(state); return 0; });

            public override SynchronizationContext CreateCopy() => this;
        }
    }
}
