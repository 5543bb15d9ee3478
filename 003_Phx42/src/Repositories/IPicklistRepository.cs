/*
 * Pick list store: reads values by property, saves a value under a type, and can switch database
 * files.
 */
namespace Phx42.Repositories
{
    public interface IPicklistRepository
    {
        string[] GetValues(string property);
        void ChangeConnection(string databaseFilePath);
        void SaveValue(string type, string val);
    }
}
