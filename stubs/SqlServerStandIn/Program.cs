// Stand-in for SQL Server, for machines where none runs: not a database. It speaks just enough of
// the TDS protocol for System.Data.SqlClient so that Class_Backup.Start_SQL_Connection can run:
// pre-login without encryption, login checked against the login and password it was started with,
// the list of user databases, and BACKUP DATABASE, which writes a small file naming the database.
// A database given as <name>:denied is listed, but the login may not back it up. Any other batch is
// answered with a syntax error.
// Start: dotnet run --project stubs/SqlServerStandIn -- <port> <login> <password> <database>...
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServerStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client, args[1], args[2], args.Skip(3).ToArray())) { IsBackground = true }.Start();
            }
        }

        //One thread per connection: SqlClient keeps pooled connections open
        private static void Serve(TcpClient client, string login, string password, string[] databases)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                try
                {
                    while (true)
                    {
                        byte type;
                        byte[] data = Read_Message(stream, out type);
                        MemoryStream reply = new MemoryStream();
                        BinaryWriter writer = new BinaryWriter(reply);
                        // The client's pre-login options are never read: the same fixed reply,
                        // encryption not supported, goes back every time, unlike SQL Server, which
                        // answers what the client asked for.
                        if (type == 0x12)
                        {
                            //option table: VERSION (6 bytes at 11), ENCRYPTION (1 byte at 17), end; then 0x02: not supported
                            writer.Write(new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 0x02 });
                        }
                        else if (type == 0x10)
                        {
                            Login(writer, data, login, password);
                        }
                        else if (type == 0x01)
                        {
                            Batch(writer, data, databases);
                        }
                        else
                        {
                            Done(writer, 0, 0, 0);
                        }
                        Send(stream, reply.ToArray());
                    }
                }
                catch (IOException)
                {
                    //the client closed the connection
                }
            }
        }

        private static byte[] Read_Message(Stream stream, out byte type)
        {
            MemoryStream data = new MemoryStream();
            byte[] header = new byte[8];
            do
            {
                stream.ReadExactly(header);
                type = header[0];
                byte[] body = new byte[(header[2] << 8 | header[3]) - 8]; //length big-endian, header included
                stream.ReadExactly(body);
                data.Write(body);
            }
            while ((header[1] & 0x01) == 0); //status bit 0: end of message
            return data.ToArray();
        }

        private static void Send(Stream stream, byte[] data)
        {
            byte packetId = 1;
            for (int offset = 0; ; offset += 4088)
            {
                int length = Math.Min(4088, data.Length - offset);
                bool last = offset + length >= data.Length;
                stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetId++, 0 });
                stream.Write(data, offset, length);
                if (last)
                {
                    return;
                }
            }
        }

        private static void Login(BinaryWriter writer, byte[] data, string login, string password)
        {
            string user = Encoding.Unicode.GetString(data, BitConverter.ToUInt16(data, 40), 2 * BitConverter.ToUInt16(data, 42));
            byte[] given = new byte[2 * BitConverter.ToUInt16(data, 46)];
            Array.Copy(data, BitConverter.ToUInt16(data, 44), given, 0, given.Length);
            for (int i = 0; i < given.Length; i++)
            {
                int b = given[i] ^ 0xA5;
                given[i] = (byte)((b << 4 & 0xF0) | (b >> 4));
            }

            // Only the login name and password are checked and every other login field is ignored,
            // unlike SQL Server, which also refuses a login whose requested database cannot be
            // opened.
            if (user == login && Encoding.Unicode.GetString(given) == password)
            {
                byte[] program = Encoding.Unicode.GetBytes("SqlServerStandIn");
                writer.Write((byte)0xAD); //LOGINACK
                writer.Write((ushort)(1 + 4 + 1 + program.Length + 4));
                writer.Write(new byte[] { 1, 0x74, 0x00, 0x00, 0x04, (byte)(program.Length / 2) }); //interface, TDS 7.4 big-endian
                writer.Write(program);
                writer.Write(new byte[] { 16, 0, 0, 0 });
                // After LOGINACK only DONE follows, without the ENVCHANGE tokens (database,
                // language, packet size) that SQL Server sends during login.
                Done(writer, 0, 0, 0);
            }
            else
            {
                Error(writer, 18456, "Login failed for user '" + user + "'.");
            }
        }

        private static void Error(BinaryWriter writer, int number, string text)
        {
            byte[] message = Encoding.Unicode.GetBytes(text);
            writer.Write((byte)0xAA); //ERROR
            writer.Write((ushort)(4 + 1 + 1 + 2 + message.Length + 1 + 1 + 4));
            writer.Write(number);
            writer.Write((byte)1); //state
            writer.Write((byte)14); //class: an error, not info
            writer.Write((ushort)(message.Length / 2));
            writer.Write(message);
            writer.Write((byte)0); //server name
            writer.Write((byte)0); //procedure name
            writer.Write(1); //line number
            Done(writer, 0x02, 0, 0);
        }

        private static void Batch(BinaryWriter writer, byte[] data, string[] databases)
        {
            int headers = BitConverter.ToInt32(data, 0);
            string sql = Encoding.Unicode.GetString(data, headers, data.Length - headers);
            //names and strings quoted as T-SQL quotes them: ] doubled in [...], ' doubled in N'...'
            Match backup = Regex.Match(sql, @"^BACKUP DATABASE \[((?:[^\]]|\]\])+)\] TO DISK = N'((?:[^']|'')+)'$");

            // Any batch that mentions sys.databases gets every configured name, with :denied
            // removed, whatever the rest of the query says; SQL Server evaluates the query, WHERE
            // clause included.
            if (sql.Contains("sys.databases"))
            {
                byte[] column = Encoding.Unicode.GetBytes("name");
                writer.Write((byte)0x81); //COLMETADATA
                writer.Write((ushort)1);
                writer.Write(0); //user type
                writer.Write((ushort)1); //flags: nullable
                writer.Write((byte)0xE7); //NVARCHAR
                writer.Write((ushort)256);
                writer.Write(new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 }); //collation
                writer.Write((byte)(column.Length / 2));
                writer.Write(column);
                foreach (string database in databases)
                {
                    byte[] name = Encoding.Unicode.GetBytes(database.Replace(":denied", ""));
                    writer.Write((byte)0xD1); //ROW
                    writer.Write((ushort)name.Length);
                    writer.Write(name);
                }
                Done(writer, 0x10, 0xC1, databases.Length);
                return;
            }

            if (!backup.Success)
            {
                Error(writer, 102, "Incorrect syntax: " + sql);
                return;
            }
            string target = backup.Groups[1].Value.Replace("]]", "]");
            if (databases.Contains(target + ":denied"))
            {
                Error(writer, 262, "BACKUP DATABASE permission denied in database '" + target + "'.");
                return;
            }
            File.WriteAllText(backup.Groups[2].Value.Replace("''", "'"), "Stand-in backup of database " + target);
            Done(writer, 0, 0, 0);
        }

        private static void Done(BinaryWriter writer, ushort status, ushort command, long rows)
        {
            writer.Write((byte)0xFD);
            writer.Write(status);
            writer.Write(command);
            writer.Write(rows);
        }
    }
}
