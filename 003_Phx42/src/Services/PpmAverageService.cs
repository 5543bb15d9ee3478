/*
 * Collects ppm readings from a device on each poll of a shared interval poller while the device is
 * running, and keeps the latest 30 in a capped queue. The average is reported only once the queue
 * is full, and an event fires when that readiness changes. StartAveraging must run first, because
 * it supplies the device and attaches the handler. An exception during a poll detaches the handler
 * until StartAveraging is called again.
 */
using System;
using System.Linq;
using Cyvotro.Common.Devices.Services;
using Cyvotro.Common.Services;

namespace Phx42.Services
{
    public class PpmAverageService
    {
        public event EventHandler<EventArgs> IsAverageReadyChanged;

        private readonly IntervalPoller intervalPoller;
        private readonly ILoggingService loggingService;
        private IPhxDeviceService phxDeviceService;
        private DateTime firstPollDateTime;
        private CappedQueue<decimal> ppms;
        private readonly int capNum = 30;

        public bool IsAverageReady => ppms.Count == capNum;

        /// <summary>
        /// Each missing reading counts as 10 seconds. With 12 of 30 readings, 18 * 10 / 60 gives 3
        /// minutes; with 29, 10 / 60 rounds up to 1.
        /// </summary>
        public int MinutesRemaining=>(int)Math.Ceiling((capNum - ppms.Count) * 10 / 60m);

        public decimal PpmAverage
        {
            get
            {
                if (IsAverageReady)
                    return ppms.Average();
                // -1 signals that fewer than 30 readings have been collected.
                return -1;
            }
        }

        public PpmAverageService(IntervalPoller intervalPoller, ILoggingService loggingService)
        {
            this.intervalPoller = intervalPoller;
            this.loggingService = loggingService;
            ppms = new CappedQueue<decimal>(capNum);
        }

        public void StartAveraging(IPhxDeviceService phxDeviceService)
        {
            this.phxDeviceService = phxDeviceService;
            // The survey page starts averaging on every visit; one handler counts each poll once.
            intervalPoller.Polled -= IntervalPollerOnPolled;
            intervalPoller.Polled += IntervalPollerOnPolled;
        }

        private void IntervalPollerOnPolled(object sender, PolledEventArgs e)
        {
            loggingService.Info("Ppm Average interval polled");
            if(firstPollDateTime == default(DateTime))
                firstPollDateTime = e.PollTime;
            try
            {
                if (phxDeviceService.IsRunning)
                {
                    // Readiness is captured before enqueuing so the event fires only on the change
                    // to full. The queue stays full after that, so the event fires just once per
                    // fill.
                    var wasAverageReady = IsAverageReady;
                    ppms.Enqueue((decimal)phxDeviceService.GetPpm());
                    loggingService.Info($"Ppm Average - is running - average: {ppms.Average()}");
                    if (wasAverageReady != IsAverageReady)
                        IsAverageReadyChanged?.Invoke(this,null);
                }
                    
            }
            catch (Exception exception)
            {
                loggingService.Error("Caught error in PpmAverageService", exception);
                intervalPoller.Polled -= IntervalPollerOnPolled;
            }
        }
    }
}
