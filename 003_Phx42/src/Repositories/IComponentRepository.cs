/*
 * Component store that adds switching to another database file and deleting a component.
 */
using Phx42.Models;

namespace Phx42.Repositories
{
    public interface IComponentRepository : IBaseRepository<Component>
    {
        void ChangeConnection(string databaseFilePath);
        void Delete(Component component);
    }
}
