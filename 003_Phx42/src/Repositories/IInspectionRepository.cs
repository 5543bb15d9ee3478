/*
 * Saves inspections, lists them by component id, and can be pointed at another database file.
 */
using Phx42.Models;

namespace Phx42.Repositories
{
    public interface IInspectionRepository
    {
        void SaveInspection(Inspection inspection);
        Inspection[] GetInspectionsForComponent(int componentId);
        void ChangeConnection(string databaseFilePath);
    }
}
