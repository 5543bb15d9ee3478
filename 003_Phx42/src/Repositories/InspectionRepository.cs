/*
 * Inspection store bound to a file chosen at run time. ChangeConnection opens it and creates the
 * table, and it must run before SaveInspection upserts by primary key or
 * GetInspectionsForComponent filters by ComponentId.
 */
using System.Linq;
using Phx42.Models;
using SQLite;

namespace Phx42.Repositories
{
    public class InspectionRepository:IInspectionRepository
    {
        protected SQLiteConnection conn;
        public void ChangeConnection(string databaseFilePath)
        {
            conn = new SQLiteConnection(databaseFilePath,true);
            conn.CreateTable<Inspection>(CreateFlags.None);
        }

        public void SaveInspection(Inspection inspection)
        {
            conn.InsertOrReplace(inspection);
            
        }

        public Inspection[] GetInspectionsForComponent(int componentId)
        {
            return conn.Table<Inspection>().Where(i => i.ComponentId == componentId).ToArray();
        }
    }
}
