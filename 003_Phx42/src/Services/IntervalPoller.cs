namespace Phx42.Services
{
    using System;
    using System.Threading;
    using global::Cyvotro.Common.Services;

    /// <summary>
    /// A polling service that polls on a specific interval and raises an event on each poll.
    /// </summary>
    public class IntervalPoller
    {
        private readonly ILoggingService loggingService;

        private Timer monitorTimer;

        private DateTime monitorStartTime;

        private DateTime currentPollTime;

        /// <summary>
        /// Occurs when polling occurs.
        /// </summary>
        public event EventHandler<PolledEventArgs> Polled;

        /// <summary>
        /// Gets or sets a value indicating whether a Poll is in progress.
        /// </summary>
        public bool IsPolling { get; set; }

        /// <summary>
        /// Gets or sets the polling interval in seconds.
        /// </summary>
        public int Interval { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="IntervalPoller"/> class.
        /// </summary>
        /// <param name="loggingService">
        /// The <see cref="ILoggingService"/> used for internal logging.
        /// </param>
        public IntervalPoller(ILoggingService loggingService)
        {
            this.loggingService = loggingService;
        }

        /// <summary>
        /// Stop performing the poll.
        /// </summary>
        public void StopPolling()
        {
            // Throws if StartPolling has not been called first, since monitorTimer is then null.
            this.monitorTimer.Dispose();
            this.monitorTimer = null;
            this.IsPolling = false;
        }

        /// <summary>
        /// Start polling.
        /// </summary>
        /// <param name="interval">
        /// The polling interval in seconds.
        /// </param>
        public void StartPolling(int interval)
        {
            this.Interval = interval;
            this.loggingService.Info(string.Format("Start polling at {0} seconds", this.Interval));
            Action poll = () =>
                {
                    DateTime now = DateTime.Now;
                    // The 100 ms timer ticks far more often than Interval, so this check limits
                    // events to one per Interval seconds; an Interval of zero or less raises an
                    // event on every tick.
                    if ((now - this.currentPollTime).TotalSeconds >= this.Interval)
                    {
                        // Dropping milliseconds keeps poll times on whole seconds, e.g.
                        // 10:00:05.730 becomes 10:00:05.000, so intervals are measured from the
                        // second boundary.
                        this.currentPollTime = now.AddMilliseconds(-now.Millisecond);
                        this.Polled?.Invoke(this, new PolledEventArgs { PollTime = this.currentPollTime });
                    }
                };

            // Seeding currentPollTime with now means the immediate poll() below raises no event
            // when Interval is positive; the first event comes one interval later.
            this.monitorStartTime = this.currentPollTime = DateTime.Now;
            this.currentPollTime = this.currentPollTime.AddMilliseconds(-this.currentPollTime.Millisecond);
            this.IsPolling = true;

            TimerCallback monitorCallback = s => poll();
            // Ticks every 100 ms starting after 100 ms; callbacks run on thread-pool threads, so
            // Polled handlers are not on the UI thread. A timer from an earlier start is stopped.
            this.monitorTimer?.Dispose();
            this.monitorTimer = new Timer(monitorCallback, null, 100, 100);

            // Runs one check straight away instead of waiting for the first tick.
            poll();
        }
    }
}
