/*
 * Settings store that makes sure at least one usable row exists once it is constructed.
 */
using System.Linq;
using Phx42.Models;

namespace Phx42.Repositories
{
    public class SettingsRepository:BaseRepository<Settings>,ISettingsRepository
    {
        public SettingsRepository(DatabaseSettings dbSettings) : base(dbSettings)
        {
            // An empty table gets a default row with Id 1. Otherwise, a stored ResponseFactor of 0
            // on the first row is repaired to 1 and saved back.
            if (!conn.Table<Settings>().Any())
            {
                conn.InsertOrReplace(new Settings() { Id = 1, PpmAlarm = 1000, ResponseFactor = 1M });
            }
            else
            {
                var setting = conn.Table<Settings>().First();
                if (setting.ResponseFactor == 0)
                {
                    setting.ResponseFactor = 1M;
                    conn.InsertOrReplace(setting);
                }
            }
        }
    }
}
