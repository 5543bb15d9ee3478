/*
 * Turns PPM readings polled from a Phx42 device into alarm sound on and off calls. RegisterDevice
 * hooks the poll event, and the handler compares each reading with PpmAlarm. The alarmPlaying flag
 * means only a crossing of the threshold sends a call, not every poll. Sound calls are queued to
 * the main thread. The flag and the threshold are shared by every device registered.
 */
using System.Globalization;
using Cyvotro.Common.Devices;
using Cyvotro.Common.Devices.Services;
using Phx42.Services;

namespace Phx42.Services
{
    public class AlarmService : IAlarmService
    {
        private readonly ISoundPlayerService soundPlayersService;
        private readonly IMainThreadInvoker mainThreadInvoker;

        /// <summary>
        /// True from the poll that queued PlayAlarm until the poll that queues StopAlarm; it is
        /// read and written only in the poll handler.
        /// </summary>
        private bool alarmPlaying;

        /// <summary>
        /// Until it is set, this is 0, so any reading of 0 or more starts the alarm on the first
        /// poll.
        /// </summary>
        public int PpmAlarm { get; set; }

        public AlarmService(
            ISoundPlayerService soundPlayersService,
            IMainThreadInvoker mainThreadInvoker)
        {
            this.soundPlayersService = soundPlayersService;
            this.mainThreadInvoker = mainThreadInvoker;
        }

        /// <summary>
        /// Each call adds one handler, so the same device registered twice sends each poll through
        /// the handler twice.
        /// </summary>
        public void RegisterDevice(IPhx42DeviceService phx42DeviceService)
        {
            phx42DeviceService.PhxDataPolled += Phx42DeviceServiceOnPhxDataPolled;

        }


        private void Phx42DeviceServiceOnPhxDataPolled(object sender, DataPolledEventArgs dataPolledEventArgs)
        {
            // The alarm starts at PpmAlarm or above and stops below it. The unit sends PPM with a
            // decimal point whatever the phone's culture; a PPM string that cannot be parsed as a
            // decimal throws here.
            if (decimal.Parse(dataPolledEventArgs.PhxProperties[PropertySelector.PPM], CultureInfo.InvariantCulture) >= PpmAlarm && !alarmPlaying)
            {
                {
                    // The flag is set before the call is queued, so a poll that arrives before the
                    // sound starts does not queue a second PlayAlarm.
                    alarmPlaying = true;
                    mainThreadInvoker.BeginInvoke(() =>
                    {
                        soundPlayersService.PlayAlarm();
                    });
                }
            }
            else if(decimal.Parse(dataPolledEventArgs.PhxProperties[PropertySelector.PPM], CultureInfo.InvariantCulture) < PpmAlarm && alarmPlaying)
            {
                // The flag is cleared at once, as on the start path, so only one StopAlarm is
                // queued for each drop below the threshold.
                alarmPlaying = false;
                mainThreadInvoker.BeginInvoke(() =>
                {
                    soundPlayersService.StopAlarm();
                });
            }
            
        }
    }
}
