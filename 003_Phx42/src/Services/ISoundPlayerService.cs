/*
 * Starts and stops the alarm sound, and exposes no state.
 */
namespace Phx42.Services
{
    public interface ISoundPlayerService
    {
        void PlayAlarm();
        void StopAlarm();
    }
}
