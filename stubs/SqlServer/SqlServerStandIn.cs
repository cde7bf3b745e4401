/*
 * A stand-in for SQL Server, not SQL Server: it takes the TDS that DapperRepository sends through
 * Microsoft.Data.SqlClient with Encrypt=False (login, SQL batches, sp_executesql with int and string
 * parameters) on 127.0.0.1, runs the SQL on a SQLite file and sends back its rows, count or error.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;

namespace Stubs.SqlServer
{
    public sealed class SqlServerStandIn : IDisposable
    {
        private static readonly byte[] Collation = [9, 4, 0xD0, 0, 0x34];
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        private readonly string _databaseFile;

        public SqlServerStandIn(string databaseFile)
        {
            _databaseFile = databaseFile;
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    var client = await _listener.AcceptTcpClientAsync();
                    _ = Task.Run(() => Serve(client));
                }
            });
        }

        public int Port { get; }

        public void Dispose() => _listener.Stop();

        private void Serve(TcpClient client)
        {
            try
            {
                using var stream = client.GetStream();
                using var db = new SqliteConnection("Data Source=" + _databaseFile);
                db.Open();
                // No login is checked: any user and password get a session, unlike SQL Server,
                // which refuses a login it does not know.
                while (Receive(stream) is var (type, data))
                {
                    var w = new BinaryWriter(new MemoryStream());
                    if (type == 0x12) w.Write([0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2]);
                    if (type == 0x10)
                    {
                        w.Write([0xE3, 8, 0, 7, 5, .. Collation, 0]);
                        w.Write([0xAD, 10, 0, 1, 0x74, 0, 0, 4, 0, 16, 0, 0, 0]);
                        Done(w, 0, 0);
                    }
                    if (type == 0x01) Run(w, db, Encoding.Unicode.GetString(data[BitConverter.ToInt32(data)..]), []);
                    if (type == 0x03) Rpc(w, db, data);
                    Send(stream, ((MemoryStream)w.BaseStream).ToArray());
                }
            }
            catch (Exception)
            {
                // A broken connection ends only itself.
            }
        }

        private static (byte, byte[])? Receive(Stream stream)
        {
            var body = new MemoryStream();
            var header = new byte[8];
            do
            {
                if (stream.ReadAtLeast(header, 8, false) < 8) return null;
                var part = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(part);
                body.Write(part);
            } while ((header[1] & 1) == 0);
            return (header[0], body.ToArray());
        }

        private static void Send(Stream stream, byte[] body)
        {
            for (var i = 0; i < body.Length; i += 4088)
            {
                var n = Math.Min(4088, body.Length - i);
                stream.Write([4, (byte)(i + n == body.Length ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, 1, 0]);
                stream.Write(body, i, n);
            }
        }

        // sp_executesql by id: @stmt, @params, then the values, bound by their own names.
        private static void Rpc(BinaryWriter w, SqliteConnection db, byte[] data)
        {
            var p = BitConverter.ToInt32(data) + 6;
            var args = new List<(string, object?)>();
            while (p < data.Length)
            {
                var name = Encoding.Unicode.GetString(data, p + 1, data[p] * 2);
                p += 2 + data[p] * 2;
                object? value = null;
                if (data[p] == 0x26)
                {
                    if (data[p + 2] == 4) value = BitConverter.ToInt32(data, p + 3);
                    p += 3 + data[p + 2];
                }
                else
                {
                    int length = BitConverter.ToUInt16(data, p + 8);
                    p += 10;
                    if (length == 0xFFFF) length = 0;
                    else value = Encoding.Unicode.GetString(data, p, length);
                    p += length;
                }
                args.Add((name, value));
            }
            Run(w, db, (string)args[0].Item2!, args.Skip(2));
        }

        private static void Run(BinaryWriter w, SqliteConnection db, string sql, IEnumerable<(string, object?)> args)
        {
            try
            {
                // The count is the change in SQLite's total_changes across the whole batch, sent
                // once, unlike SQL Server, which reports affected rows statement by statement.
                var before = TotalChanges(db);
                using var command = db.CreateCommand();
                command.CommandText = sql;
                foreach (var (name, value) in args) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
                using (var reader = command.ExecuteReader())
                {
                    do
                    {
                        if (reader.FieldCount > 0) Rows(w, reader);
                    } while (reader.NextResult());
                }
                Done(w, 0x10, TotalChanges(db) - before);
            }
            catch (Exception e)
            {
                w.Write((byte)0xAA); w.Write((short)(14 + 2 * e.Message.Length)); w.Write([0x50, 0xC3, 0, 0, 1, 16]);
                w.Write((short)e.Message.Length); w.Write(Encoding.Unicode.GetBytes(e.Message)); w.Write(new byte[6]);
                Done(w, 2, 0);
            }
        }

        // A column is bigint when its first value that is not null is an integer, else nvarchar(4000).
        private static void Rows(BinaryWriter w, SqliteDataReader reader)
        {
            var rows = new List<object[]>();
            while (reader.Read())
            {
                rows.Add(new object[reader.FieldCount]);
                reader.GetValues(rows[^1]);
            }
            var integer = new bool[reader.FieldCount];
            w.Write((byte)0x81); w.Write((short)integer.Length);
            for (var i = 0; i < integer.Length; i++)
            {
                integer[i] = rows.Select(r => r[i]).FirstOrDefault(v => v is not DBNull) is long;
                w.Write(integer[i] ? [0, 0, 0, 0, 1, 0, 0x26, 8] : [0, 0, 0, 0, 1, 0, 0xE7, 0x40, 0x1F, .. Collation]);
                w.Write((byte)reader.GetName(i).Length); w.Write(Encoding.Unicode.GetBytes(reader.GetName(i)));
            }
            foreach (var row in rows)
            {
                w.Write((byte)0xD1);
                for (var i = 0; i < row.Length; i++)
                {
                    if (row[i] is DBNull) w.Write(integer[i] ? [0] : [0xFF, 0xFF]);
                    else if (integer[i]) w.Write([8, .. BitConverter.GetBytes(Convert.ToInt64(row[i]))]);
                    else
                    {
                        var text = Encoding.Unicode.GetBytes(Convert.ToString(row[i])!);
                        w.Write((short)text.Length);
                        w.Write(text);
                    }
                }
            }
            Done(w, 0x11, rows.Count);
        }

        private static long TotalChanges(SqliteConnection db)
        {
            using var command = db.CreateCommand();
            command.CommandText = "SELECT total_changes()";
            return (long)command.ExecuteScalar()!;
        }

        private static void Done(BinaryWriter w, short status, long count)
        {
            w.Write((byte)0xFD); w.Write(status); w.Write((short)0); w.Write(count);
        }
    }
}
