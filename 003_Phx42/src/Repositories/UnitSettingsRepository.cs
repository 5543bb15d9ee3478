/*
 * Unit settings stored per device; GetBySerial fetches one row by passing the serial number as the
 * primary key.
 */
using Phx42.Models;

namespace Phx42.Repositories
{
    public class UnitSettingsRepository:BaseRepository<UnitSettings>,IUnitSettingsRepository
    {
        public UnitSettingsRepository(DatabaseSettings dbSettings) : base(dbSettings)
        {
        }

        public UnitSettings GetBySerial(string phx42SerialNumber)
        {
            return conn.Get<UnitSettings>(phx42SerialNumber);
        }
    }
}
