/*
 * Keeps calibration rows grouped by unit serial. Reads filter on Phx42Serial, and SaveAll replaces
 * a serial's whole set by deleting its rows before inserting the new array.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using Phx42.Models;
using SQLite;

namespace Phx42.Repositories
{
    public class CalibrationInfoRepository:BaseRepository<CalibrationInfo>
    {
        public CalibrationInfoRepository(DatabaseSettings dbSettings) : base(dbSettings)
        {
        }

        public CalibrationInfo[] GetCalibrations(String serial)
        {

            return conn.Table<CalibrationInfo>().Where(c => c.Phx42Serial == serial).ToArray();
        }

        public void DeleteAllForSerial(String serial)
        {
            foreach (var calibrationInfo in conn.Table<CalibrationInfo>().Where(c => c.Phx42Serial == serial))
            {
                // Each matching row is removed one at a time by its primary key Id.
                conn.Delete<CalibrationInfo>(calibrationInfo.Id);
            }
        }

        public void SaveAll(string serial,CalibrationInfo[] calibrations)
        {
            DeleteAllForSerial(serial);
            // The new rows are inserted as given; their own Phx42Serial values are not compared
            // with serial.
            conn.InsertAll(calibrations);

        }
    }
}
