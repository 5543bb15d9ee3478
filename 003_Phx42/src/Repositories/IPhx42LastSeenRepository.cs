/*
 * Phx42LastSeen store with the base operations plus clearing every row.
 */
using Phx42.Models;

namespace Phx42.Repositories
{
    public interface IPhx42LastSeenRepository : IBaseRepository<Phx42LastSeen>
    {
        void DeleteAll();
    }
}
