/*
 * Product settings store that uses only the base GetAll and InsertOrUpdate over the configured
 * database.
 */
using Phx42.Models;

namespace Phx42.Repositories
{
    public class ProductSettingsRepository:BaseRepository<ProductSettings>,IProductSettingsRepository
    {
        public ProductSettingsRepository(DatabaseSettings dbSettings) : base(dbSettings)
        {
        }
    }
}
