/*
 * Component store with no opening constructor: ChangeConnection must run first, opening the chosen
 * file and creating the table, before any query or Delete.
 */
using Phx42.Models;

namespace Phx42.Repositories
{
    public class ComponentRepository : BaseRepository<Component>, IComponentRepository
    {
        public void ChangeConnection(string databaseFilePath)
        {
            CreateConnection(databaseFilePath);
            CreateTable();
        }

        public void Delete(Component component)
        {
            conn.Delete<Component>(component.Id);
        }
    }
}
