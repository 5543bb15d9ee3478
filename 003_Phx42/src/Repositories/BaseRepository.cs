/*
 * Generic sqlite-net store for one model type. The settings constructor opens the database file
 * and creates the model's table. After that, GetAll and InsertOrUpdate read and upsert rows
 * through the shared conn.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using Phx42.Models;
using SQLite;

namespace Phx42.Repositories
{
    public abstract class BaseRepository<TModel>:IBaseRepository<TModel> where TModel:new()
    {
        protected readonly DatabaseSettings dbSettings;
        /// <summary>
        /// Stays null until CreateConnection runs, so a subclass built with the parameterless
        /// constructor must open it before any query.
        /// </summary>
        protected SQLiteConnection conn;


        protected BaseRepository()
        {

        }

        protected BaseRepository(DatabaseSettings dbSettings)
        {
            this.dbSettings = dbSettings;
            CreateConnection(dbSettings.DatabasePath);
            CreateTable();
        }

        protected void CreateConnection(String databasePath)
        {
            conn = new SQLiteConnection(databasePath, true);
        }

        protected void CreateTable()
        {
            conn.CreateTable<TModel>(CreateFlags.None);
        }

        public virtual TModel[] GetAll()
        {
            return conn.Table<TModel>().ToArray();
        }

        public virtual void InsertOrUpdate(TModel model)
        {
            conn.InsertOrReplace(model);
        }


    }
}
