/*
 * Picklist values kept as Type/Value rows in a file opened by ChangeConnection, which must run
 * first. GetValues lists one type's values and SaveValue upserts one pair.
 */
using System;
using System.Linq;
using Phx42.Models;
using SQLite;

namespace Phx42.Repositories
{
    public class PicklistRepository:IPicklistRepository
    {
        protected SQLiteConnection conn;
        
        public void ChangeConnection(string databaseFilePath)
        {
            conn = new SQLiteConnection(databaseFilePath,true);

            conn.CreateTable<PicklistItem>(CreateFlags.None);
        }

        public string[] GetValues(string property)
        {
            // The first ToArray runs the SQL filter, and the Value projection then happens in
            // memory.
            return conn.Table<PicklistItem>().Where(m => m.Type == property).ToArray().Select(p => p.Value).ToArray();
        }

        public void SaveValue(string type, string val)
        {
            conn.InsertOrReplace(new PicklistItem(){Type = type,Value = val});
        }
    }
}
