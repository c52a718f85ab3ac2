/*
 * Entity Framework context over a local SQLite file that holds PiwikEvent rows. GetNewDbContext
 * prepares that file and returns a loaded context, or null on any failure.
 */
using System;
using System.Data.Entity;
using System.Data.SQLite;
using System.IO;
using Evnelor.Translator.Common;
using Evnelor.Translator.Services.Properties;

namespace Evnelor.Translator.Services.Piwik
{
    public class PiwikContext : DbContext
    {
        public DbSet<PiwikEvent> Events { get; set; }

        /// <summary>
        /// Passing true makes the context own the connection, so disposing the context also
        /// disposes the connection.
        /// </summary>
        public PiwikContext(SQLiteConnection connection) : base(connection, true)
        {

        }

        public static PiwikContext GetNewDbContext()
        {
            PiwikContext db = null;
            try
            {
                string folder = GSP.Get<ISettingsService>().GetCylaniaUserFolder();

                string storageFolder = Path.Combine(folder, "Storage");
                if (!Directory.Exists(storageFolder))
                    Directory.CreateDirectory(storageFolder);


                string filename = Path.Combine(storageFolder, "pw.db");

                // Seeds the database from the embedded pw resource only when no file exists yet.
                // An existing file is reused as it is.
                if (!File.Exists(filename))
                    File.WriteAllBytes(filename, Resources.pw);

                var connection = new SQLiteConnection("Data Source=" + filename);
                db = new PiwikContext(connection);
                // Loads every event into the local cache, which opens the connection, so any error
                // is raised inside the try.
                db.Events.Load();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                db = null;
            }
            return db;
        }
    }
}
