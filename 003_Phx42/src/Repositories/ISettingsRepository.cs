/*
 * Repository for Settings rows, adding nothing to the base repository's members.
 */
using Phx42.Models;

namespace Phx42.Repositories
{
    public interface ISettingsRepository : IBaseRepository<Settings>
    {
    }
}
