/*
 * UnitSettings store that adds a lookup by phx42 serial, which is the model's primary key.
 */
using Phx42.Models;

namespace Phx42.Repositories
{
    public interface IUnitSettingsRepository : IBaseRepository<UnitSettings>
    {
        UnitSettings GetBySerial(string phx42SerialNumber);
    }
}
