/*
 * Exposes the app log file path and a setter for the current site.
 */
namespace Phx42.Services
{
    public interface IAppLogger
    {
        string AppLogFilePath { get; }
        void SetSite(string site);
    }
}
