/*
 * xUnit tests of the Access path of Class_Backup, each run on a fresh temporary tree.
 * BackupTestBase, which SQLBackupTests also uses, points Softwin3Folder and BackupLocation into
 * its own Root, resets the retention settings and counts the three static events. Each test builds
 * source files with Make_File or fakes older sets with Old_Set, runs Access_Backup once, and
 * checks the zip names and the entries read through Entries.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

//Class_References and Class_Backup hold static state
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalvoZa.Tests
{
    public abstract class BackupTestBase : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for every test, so each test gets its own Root.
        /// </summary>
        protected readonly string Root = Path.Combine(Path.GetTempPath(), "ZalvoZa.Tests." + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// How often each Class_Backup event fired during this test.
        /// </summary>
        protected int Done, DBerror, ConnectionErr;

        protected BackupTestBase()
        {
            Class_Backup.Softwin3Folder = Path.Combine(Root, "Softwin3");
            Class_References.BackupLocation = Path.Combine(Root, "backup");
            Class_References.BackupSets = "4";
            Class_References.BackupMonths = "4";
            // The events are static, so Dispose must remove these handlers; otherwise the
            // instances of finished tests would keep counting and stay referenced.
            Class_Backup.Event_BackupDone += Count_Done;
            Class_Backup.Event_CreateSQLDBerror += Count_DBerror;
            Class_Backup.Event_CreateSQLConnectionErr += Count_ConnectionErr;
        }

        public void Dispose()
        {
            Class_Backup.Event_BackupDone -= Count_Done;
            Class_Backup.Event_CreateSQLDBerror -= Count_DBerror;
            Class_Backup.Event_CreateSQLConnectionErr -= Count_ConnectionErr;
            // Deletes the whole temporary tree, with the zips written to the backup location
            // inside it.
            Directory.Delete(Root, true);
        }

        private void Count_Done() { Done++; }
        private void Count_DBerror() { DBerror++; }
        private void Count_ConnectionErr() { ConnectionErr++; }

        protected static void Make_File(string folder, string name)
        {
            // Creates the folder chain as needed; each file's content is its own name.
            Directory.CreateDirectory(Path.Combine(Class_Backup.Softwin3Folder, folder));
            File.WriteAllText(Path.Combine(Class_Backup.Softwin3Folder, folder, name), name);
        }

        //the entries of the one zip of this kind in the backup location
        protected static string[] Entries(string kind)
        {
            // Assert.Single fails unless exactly one zip of this kind exists, which also shows
            // that pruning left only the new set. Names are sorted ordinally so the comparison
            // ignores zip order, and FullName would show a folder part for a nested entry.
            string zip = Assert.Single(Directory.GetFiles(Class_References.BackupLocation, kind + "_*.zip"));
            using (ZipArchive archive = ZipFile.OpenRead(zip))
            {
                return archive.Entries.Select(e => e.FullName).OrderBy(n => n, StringComparer.Ordinal).ToArray();
            }
        }
    }

    public class AccessBackupTests : BackupTestBase
    {
        /// <summary>
        /// The file holds plain text, not a zip: Keep_Sets looks only at names, so only the stamp
        /// matters.
        /// </summary>
        private static string Old_Set(string kind, DateTime made)
        {
            Directory.CreateDirectory(Class_References.BackupLocation);
            string zip = Path.Combine(Class_References.BackupLocation, kind + "_" + made.ToString("yyyyMMdd_HHmmss") + ".zip");
            File.WriteAllText(zip, "old set");
            return zip;
        }

        [Fact]
        public void Access_Backup_writes_one_zip_per_folder_with_its_files_at_the_root()
        {
            // Each row pairs a Softwin3 folder with the kind Backup_Folders uses for it on the
            // Access path.
            string[,] folders = { { "AUDIT", "Audit" }, { "config", "Config" }, { "database", "Data" }, { "log", "Log" }, { "photo", "Photo" } };
            for (int i = 0; i < folders.GetLength(0); i++)
            {
                Make_File(folders[i, 0], folders[i, 0] + "1.txt");
                Make_File(folders[i, 0], folders[i, 0] + "2.txt");
            }
            // A file in a subfolder of log, which must not appear in the Log zip.
            Make_File(Path.Combine("log", "old"), "nested.txt");

            Class_Backup.Access_Backup();

            for (int i = 0; i < folders.GetLength(0); i++)
            {
                Assert.Equal(new[] { folders[i, 0] + "1.txt", folders[i, 0] + "2.txt" }, Entries(folders[i, 1]));
            }
            Assert.Equal(1, Done);
        }

        [Fact]
        public void Access_Backup_keeps_the_sets_within_BackupSets_and_BackupMonths_and_skips_missing_folders()
        {
            Class_References.BackupSets = "2";
            Class_References.BackupMonths = "2";
            Make_File("AUDIT", "audit.txt");
            Make_File("log", "log.txt");
            DateTime now = DateTime.Now;
            // With both limits at 2, this Audit set is counted second after the new one and stays.
            // Audit_notes.zip fails the stamp parse, so it is neither counted nor deleted.
            string newer = Old_Set("Audit", now.AddDays(-1));
            Old_Set("Audit", now.AddDays(-2)); //beyond BackupSets
            Old_Set("Log", now.AddMonths(-3)); //older than BackupMonths
            Old_Set("Config", now.AddMonths(-3)); //older, of a kind not written this time
            File.WriteAllText(Path.Combine(Class_References.BackupLocation, "Audit_notes.zip"), "not a set");

            Class_Backup.Access_Backup();

            // "Log_" is four characters, followed by the 15-character stamp that this run gave
            // every zip.
            string stamp = Path.GetFileName(Assert.Single(Directory.GetFiles(Class_References.BackupLocation, "Log_*.zip"))).Substring(4, 15);
            string[] expected = { "Audit_" + stamp + ".zip", Path.GetFileName(newer), "Audit_notes.zip", "Log_" + stamp + ".zip" };
            Assert.Equal(expected.OrderBy(n => n, StringComparer.Ordinal),
                Directory.GetFiles(Class_References.BackupLocation).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
        }

        [Fact]
        public void Access_Backup_always_keeps_the_set_just_written()
        {
            // With both limits at 0, every set is past them, so only the stamp check keeps the new
            // set; Entries then finds a single Audit zip, so yesterday's is gone.
            Class_References.BackupSets = "0";
            Class_References.BackupMonths = "0";
            Make_File("AUDIT", "audit.txt");
            Old_Set("Audit", DateTime.Now.AddDays(-1));

            Class_Backup.Access_Backup();

            Assert.Equal(new[] { "audit.txt" }, Entries("Audit"));
        }
    }
}
