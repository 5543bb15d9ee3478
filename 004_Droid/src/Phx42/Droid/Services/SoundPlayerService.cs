/*
 * Fetches the default alarm ringtone on the first PlayAlarm and reuses it; StopAlarm does nothing
 * before any PlayAlarm.
 */
using Android.Media;
using Phx42.Services;
using Application = Android.App.Application;

namespace Phx42.Droid.Services
{
    /// <summary>
    /// Plays the device's alarm sound until stopped.
    /// </summary>
    public class SoundPlayerService : ISoundPlayerService
    {
        private Ringtone alarm;

        public void PlayAlarm()
        {
            // Reusing the ringtone lets StopAlarm stop the one that is playing.
            alarm = alarm ?? RingtoneManager.GetRingtone(Application.Context, RingtoneManager.GetDefaultUri(RingtoneType.Alarm));
            alarm.Play();
        }

        public void StopAlarm()
        {
            alarm?.Stop();
        }
    }
}
