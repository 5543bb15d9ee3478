/*
 * Last-seen records, of which only serials starting with phx42 are stored.
 */
using System;
using Phx42.Models;

namespace Phx42.Repositories
{
    public class Phx42LastSeenRepository:BaseRepository<Phx42LastSeen>,IPhx42LastSeenRepository
    {

        public Phx42LastSeenRepository(DatabaseSettings dbSettings) : base(dbSettings)
        {
        }

        public override void InsertOrUpdate(Phx42LastSeen model)
        {
            // The prefix check ignores case, and other serials are dropped silently; a null
            // SerialId throws before anything is written.
            if (!model.SerialId.ToLower().StartsWith("phx42"))
                return;
            base.InsertOrUpdate(model);
        }

        public void DeleteAll()
        {
            conn.DeleteAll<Phx42LastSeen>();
        }
    }
}
