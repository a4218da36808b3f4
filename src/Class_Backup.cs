/*
 * Makes zip backups of the Softwin3 folders in the configured backup location, for an Access
 * setup, where the database folder is zipped as it is, or a SQL Server setup, where every user
 * database is first backed up to .bak files in a SQLTemp folder, which is then zipped. Every zip
 * of one run carries the same local-time stamp. Both paths end in Backup_Folders, which zips the
 * remaining folders and has Keep_Sets prune older sets. Results reach the caller only through the
 * static events, raised on whatever thread ran the backup.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace ZalvoZa
{
    public class Class_Backup
    {
        /// <summary>
        /// Each return path of Start_SQL_Connection raises exactly one of these three events;
        /// Access_Backup raises only Event_BackupDone.
        /// </summary>
        public static event EventHandler Event_BackupDone;
        public static event EventHandler Event_CreateSQLDBerror;
        public static event EventHandler Event_CreateSQLConnectionErr;

        public static string Softwin3Folder = @"C:\Softwin3";

        /// <summary>
        /// The stamp sorts as text in the same order as in time (year first, 24-hour clock), which
        /// Keep_Sets relies on.
        /// </summary>
        private const string StampFormat = "yyyyMMdd_HHmmss";

        public static void Access_Backup()
        {
            // On the Access path the database folder itself is the Data kind, so the data files go
            // into Data_<stamp>.zip.
            Backup_Folders(Class_References.BackupLocation, DateTime.Now.ToString(StampFormat), "Data");
            Event_BackupDone.Invoke();
        }

        public static void Start_SQL_Connection()
        {
            string location = Class_References.BackupLocation;
            string stamp = DateTime.Now.ToString(StampFormat);
            string sqlTemp = Path.Combine(location, "SQLTemp");

            SqlConnectionStringBuilder settings = new SqlConnectionStringBuilder { DataSource = Class_References.SQLinstance,
                UserID = Class_References.Instance_Login, Password = Class_References.Instance_PW }; //quotes ; and ' in the values
            using (SqlConnection connection = new SqlConnection(settings.ConnectionString))
            {
                try
                {
                    // The connection opens before anything touches the disk, so a wrong server or
                    // login leaves the backup location unchanged.
                    connection.Open();
                }
                catch (SqlException)
                {
                    Event_CreateSQLConnectionErr.Invoke();
                    return;
                }

                // An existing SQLTemp is left as it is, contents included. Only this method
                // removes it, after zipping or after a failed BACKUP.
                if (Directory.Exists(sqlTemp))
                {
                    Event_CreateSQLDBerror.Invoke();
                    return;
                }
                try
                {
                    Directory.CreateDirectory(sqlTemp);
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    Event_CreateSQLDBerror.Invoke();
                    return;
                }

                // database_id above 4 skips the system databases master, tempdb, model and msdb.
                // All names are read before any BACKUP runs, because the open reader holds the
                // connection until it is disposed.
                List<string> databases = new List<string>();
                using (SqlCommand command = new SqlCommand("SELECT name FROM sys.databases WHERE database_id > 4", connection))
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        databases.Add(reader.GetString(0));
                    }
                }

                try
                {
                    foreach (string database in databases)
                    {
                        // SQL Server opens this path, not this process, so the server must be able
                        // to write to the backup location; Zip_Files then reads the files from
                        // here.
                        string bak = Path.Combine(sqlTemp, database + ".bak");
                        // ] is doubled inside the brackets and ' inside the N'...' literal, as
                        // T-SQL escapes them: a folder named a'b is sent as a''b.
                        using (SqlCommand command = new SqlCommand("BACKUP DATABASE [" + database.Replace("]", "]]") + "] TO DISK = N'" + bak.Replace("'", "''") + "'", connection))
                        {
                            command.CommandTimeout = 0; //a database can be large
                            command.ExecuteNonQuery();
                        }
                    }
                }
                catch (SqlException)
                {
                    Directory.Delete(sqlTemp, true); //else it blocks every later SQL backup
                    Event_CreateSQLDBerror.Invoke();
                    return;
                }
            }

            // The .bak files sit flat in SQLTemp, so each becomes a root entry of the Data zip,
            // the same kind name the Access path uses.
            Zip_Files(sqlTemp, Path.Combine(location, "Data_" + stamp + ".zip"));
            Directory.Delete(sqlTemp, true);

            //with SQL the data lives in SQL Server, the database folder keeps the report files
            Backup_Folders(location, stamp, "Report");
            Event_BackupDone.Invoke();
        }

        //One zip per Softwin3 folder, then only the sets within BackupSets and BackupMonths stay
        private static void Backup_Folders(string location, string stamp, string databaseKind)
        {
            // This creates the location for the Access path; on the SQL path it already exists as
            // the parent of SQLTemp.
            Directory.CreateDirectory(location);
            // Maps zip kind to a folder under Softwin3Folder. The caller names the database
            // folder's kind: Data for Access, Report for SQL, where Data already holds the .bak
            // files.
            Dictionary<string, string> folders = new Dictionary<string, string>
            {
                { "Audit", "AUDIT" }, { "Config", "config" }, { databaseKind, "database" }, { "Log", "log" }, { "Photo", "photo" }
            };

            foreach (KeyValuePair<string, string> folder in folders)
            {
                string source = Path.Combine(Softwin3Folder, folder.Value);
                // A missing folder yields no zip, but Keep_Sets still prunes its kind.
                if (Directory.Exists(source))
                {
                    Zip_Files(source, Path.Combine(location, folder.Key + "_" + stamp + ".zip"));
                }
            }

            // Data is added so the SQL path's Data zips are pruned too; Union drops the duplicate
            // on the Access path.
            Keep_Sets(location, stamp, folders.Keys.Union(new[] { "Data" }));
        }

        //The files that stand directly in the folder, each at the root of the zip
        private static void Zip_Files(string folder, string zipPath)
        {
            // Only files directly in the folder are added and subfolders are skipped; an existing
            // empty folder gives a zip with no entries.
            using (ZipArchive zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                foreach (string file in Directory.GetFiles(folder))
                {
                    zip.CreateEntryFromFile(file, Path.GetFileName(file));
                }
            }
        }

        private static void Keep_Sets(string location, string stamp, IEnumerable<string> kinds)
        {
            // Convert.ToInt32 throws FormatException on text that is not a whole number; Page_Main
            // saves only text that int.TryParse accepts.
            int sets = Convert.ToInt32(Class_References.BackupSets);
            DateTime oldest = DateTime.Now.AddMonths(-Convert.ToInt32(Class_References.BackupMonths));

            foreach (string kind in kinds)
            {
                int kept = 0;
                // Descending ordinal order is newest first. The pattern also matches names such as
                // Audit_notes.zip, which the parse below drops.
                foreach (string zip in Directory.GetFiles(location, kind + "_*.zip").OrderByDescending(z => z, StringComparer.Ordinal))
                {
                    string zipStamp = Path.GetFileNameWithoutExtension(zip).Substring(kind.Length + 1);
                    DateTime made;
                    if (!DateTime.TryParseExact(zipStamp, StampFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out made))
                    {
                        continue; //not a backup set
                    }
                    // Only names with a valid stamp are counted, the set of this run included.
                    // With BackupSets 2: the new Audit zip is 1, yesterday's is 2, and the one
                    // before is 3, so it is deleted.
                    kept++;
                    // The set of this run always stays, even with BackupSets or BackupMonths at 0.
                    // Any other set goes once it is past the count or older than BackupMonths
                    // months.
                    if (zipStamp != stamp && (kept > sets || made < oldest))
                    {
                        File.Delete(zip);
                    }
                }
            }
        }
    }
}
