using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace ZalvoZa.Tests
{
    public class SQLBackupTests : BackupTestBase
    {
        private const string Password = "se;cret"; //a semicolon, which the connection string must quote
        private static readonly int Port = Start_StandIn("Sales", "Stock");
        private static readonly int DeniedPort = Start_StandIn("Sales", "Payroll:denied");

        //stubs/SqlServerStandIn on a free loopback port
        private static int Start_StandIn(params string[] databases)
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            new Thread(() => SqlServerStandIn.Program.Main(new[] { port.ToString(), "backup_user", Password }.Concat(databases).ToArray())) { IsBackground = true }.Start();
            for (int tries = 0; ; tries++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port))
                    {
                        return port;
                    }
                }
                catch (SocketException) when (tries < 50)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public SQLBackupTests()
        {
            // "host,port" is the form SqlClient takes for an explicit TCP port.
            Class_References.SQLinstance = "127.0.0.1," + Port;
            Class_References.Instance_Login = "backup_user";
            Class_References.Instance_PW = Password;
            // On the SQL path this file must end up in the Report zip.
            Make_File("database", "report.rpt");
        }

        private string SQLTemp { get { return Path.Combine(Class_References.BackupLocation, "SQLTemp"); } }

        [Fact]
        public void SQL_backup_zips_the_databases_and_the_report_files()
        {
            Class_Backup.Start_SQL_Connection();

            Assert.Equal(new[] { "Sales.bak", "Stock.bak" }, Entries("Data"));
            Assert.Equal(new[] { "report.rpt" }, Entries("Report"));
            // SQLTemp must be gone after a successful run.
            Assert.False(Directory.Exists(SQLTemp));
            Assert.Equal((1, 0, 0), (Done, DBerror, ConnectionErr));
        }

        [Fact]
        public void SQL_backup_with_a_wrong_password_raises_only_the_connection_error()
        {
            Class_References.Instance_PW = "wrong";

            Class_Backup.Start_SQL_Connection();

            Assert.Equal((0, 0, 1), (Done, DBerror, ConnectionErr));
        }

        [Fact]
        public void SQL_backup_with_an_existing_SQLTemp_raises_only_the_database_error_and_leaves_it()
        {
            // The folder and its file must still be there, unchanged, after the run.
            Directory.CreateDirectory(SQLTemp);
            File.WriteAllText(Path.Combine(SQLTemp, "keep.txt"), "left as it was");

            Class_Backup.Start_SQL_Connection();

            Assert.Equal((0, 1, 0), (Done, DBerror, ConnectionErr));
            Assert.Equal(new[] { Path.Combine(SQLTemp, "keep.txt") }, Directory.GetFiles(SQLTemp));
        }

        [Fact]
        public void SQL_backup_to_a_location_with_an_apostrophe_zips_the_databases()
        {
            Class_References.BackupLocation = Path.Combine(Root, "O'Brien backup");

            Class_Backup.Start_SQL_Connection();

            Assert.Equal(new[] { "Sales.bak", "Stock.bak" }, Entries("Data"));
            Assert.Equal((1, 0, 0), (Done, DBerror, ConnectionErr));
        }

        [Fact]
        public void SQL_backup_that_the_server_refuses_raises_the_database_error_and_removes_SQLTemp()
        {
            // Sales is backed up first, then Payroll is refused. SQLTemp is removed with Sales.bak
            // in it, and no zip of any kind is written because the run stops before
            // Backup_Folders.
            Class_References.SQLinstance = "127.0.0.1," + DeniedPort;

            Class_Backup.Start_SQL_Connection();

            Assert.Equal((0, 1, 0), (Done, DBerror, ConnectionErr));
            Assert.False(Directory.Exists(SQLTemp));
            Assert.Empty(Directory.GetFiles(Class_References.BackupLocation));
        }
    }
}
