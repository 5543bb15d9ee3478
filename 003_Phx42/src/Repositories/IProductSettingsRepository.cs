/*
 * Repository for ProductSettings rows, with only the base repository's members.
 */
using Phx42.Models;

namespace Phx42.Repositories
{
    public interface IProductSettingsRepository : IBaseRepository<ProductSettings>
    {
    }
}
