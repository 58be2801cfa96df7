// Stands in for SQL Server, which can't be had here: a small TDS server on 127.0.0.1 that answers
// only what WebClub.QRLib sends, from the memberdb tables kept in a DataSet (memberdb.xml).
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Stubs
{
    public class SqlServerStandIn : IDisposable
    {
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static readonly string[] StatementKeys = { "property_id", "member_id", "start_date", "end_date" };
        private readonly string dataFile;
        private readonly TcpListener listener;

        public DataSet Data { get; } = new DataSet();

        public int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        public SqlServerStandIn(string dataFile, int port)
        {
            this.dataFile = dataFile;
            Data.ReadXml(dataFile);
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            using (SqlServerStandIn server = new SqlServerStandIn(args[0], int.Parse(args[1])))
            {
                Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + server.Port);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public void Dispose()
        {
            listener.Stop();
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // the listener was stopped
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    NetworkStream stream = client.GetStream();
                    BinaryReader reader = new BinaryReader(stream);
                    while (true)
                    {
                        // a message: packets of an 8-byte header and a body, the last one with status bit 0x01
                        MemoryStream message = new MemoryStream();
                        byte[] header;
                        do
                        {
                            header = reader.ReadBytes(8);
                            if (header.Length < 8)
                            {
                                return;
                            }
                            byte[] body = reader.ReadBytes((header[2] << 8 | header[3]) - 8);
                            message.Write(body, 0, body.Length);
                        } while ((header[1] & 0x01) == 0);

                        MemoryStream answer = new MemoryStream();
                        lock (Data)
                        {
                            Answer(header[0], message.ToArray(), new BinaryWriter(answer));
                        }
                        Send(stream, answer.ToArray());
                    }
                }
                catch (Exception)
                {
                    // the client went away or sent what the stand-in does not read
                }
            }
        }

        private static void Send(Stream stream, byte[] answer)
        {
            const int size = 4088;
            for (int offset = 0, id = 1; ; offset += size, id++)
            {
                int length = Math.Min(size, answer.Length - offset);
                bool last = offset + length == answer.Length;
                stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, (byte)id, 0 }, 0, 8);
                stream.Write(answer, offset, length);
                if (last)
                {
                    return;
                }
            }
        }

        private void Answer(int type, byte[] message, BinaryWriter writer)
        {
            if (type == 0x12)
            {
                // PRELOGIN: VERSION, ENCRYPTION = not supported
                writer.Write(new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 0x02 });
            }
            else if (type == 0x10)
            {
                // LOGIN7: LOGINACK, ENVCHANGE collation, DONE
                string name = "SqlServerStandIn";
                // Any login gets this acknowledgement without the user name or password being
                // checked, unlike SQL Server, which rejects a wrong login; the tests' Password=x
                // is accepted only here.
                writer.Write((byte)0xAD);
                writer.Write((ushort)(10 + name.Length * 2));
                writer.Write(new byte[] { 1, 0x74, 0, 0, 4 });
                WriteName(writer, name);
                writer.Write(new byte[] { 16, 0, 0, 0, 0xE3, 8, 0, 7, 5 });
                writer.Write(Collation);
                writer.Write((byte)0);
                WriteDone(writer, 0xFD, 0, 0);
            }
            else if (type == 0x03 && Rpc(message, writer))
            {
                writer.Write((byte)0x79);
                writer.Write(0);
                WriteDone(writer, 0xFE, 0, 0);
            }
            else
            {
                WriteDone(writer, 0xFD, 0, 0);
            }
        }

        private bool Rpc(byte[] message, BinaryWriter writer)
        {
            BinaryReader reader = new BinaryReader(new MemoryStream(message));
            reader.ReadBytes(reader.ReadInt32() - 4);
            int nameLength = reader.ReadUInt16();
            string proc = nameLength == 0xFFFF ? (reader.ReadUInt16() == 10 ? "sp_executesql" : "") : ReadString(reader, nameLength);
            reader.ReadUInt16();

            Dictionary<string, object> parameters = new Dictionary<string, object>();
            while (reader.BaseStream.Position < message.Length)
            {
                string name = ReadString(reader, reader.ReadByte());
                reader.ReadByte();
                parameters[name.Length > 0 ? name : "@" + parameters.Count] = ReadValue(reader);
            }

            // The statement text is not parsed: any sp_executesql call whose text mentions
            // memberdb..parameters is answered as a control-code lookup for the property, whatever
            // else its SQL says.
            if (proc == "sp_executesql" && Convert.ToString(parameters["@0"]).Contains("memberdb..parameters"))
            {
                List<string> codes = parameters.Where(p => p.Key.StartsWith("@control_code")).Select(p => Convert.ToString(p.Value).Trim()).ToList();
                WriteResult(writer, Rows("parameters", parameters, "property_id").Where(row => codes.Contains(Convert.ToString(row["control_code"]).Trim())),
                    "control_code", "control_value_char", "control_value_int");
            }
            else if (proc == "clb_fetch_statement_qr_filter")
            {
                WriteResult(writer, Rows("members", parameters, "property_id", "member_id"), "member_password");
                WriteResult(writer, Rows("statements", parameters, StatementKeys), "closing_balance");
            }
            else if (proc == "clb_save_statement_qr_code")
            {
                DataTable table = Data.Tables["statement_qr"] ?? Data.Tables.Add("statement_qr");
                foreach (string column in StatementKeys.Concat(new[] { "qr_code" }).Where(c => !table.Columns.Contains(c)))
                {
                    table.Columns.Add(column);
                }
                foreach (DataRow old in Rows("statement_qr", parameters, StatementKeys).ToList())
                {
                    table.Rows.Remove(old);
                }
                DataRow row = table.NewRow();
                foreach (string key in StatementKeys)
                {
                    object value = parameters["@" + key];
                    row[key] = value is DateTime ? ((DateTime)value).ToString("yyyy-MM-dd") : Convert.ToString(value).Trim();
                }
                row["qr_code"] = Convert.ToBase64String((byte[])parameters["@qr_code"]);
                table.Rows.Add(row);
                Data.WriteXml(dataFile);
            }
            else
            {
                return false;
            }
            return true;
        }

        private IEnumerable<DataRow> Rows(string table, Dictionary<string, object> parameters, params string[] keys)
        {
            // rows whose key columns hold the parameters of the same names: values trimmed, dates compared by day
            return Data.Tables[table].Rows.Cast<DataRow>().Where(row => keys.All(key =>
            {
                object value = parameters["@" + key];
                string column = Convert.ToString(row[key]).Trim();
                return value is DateTime ? DateTime.Parse(column).Date == ((DateTime)value).Date : column == Convert.ToString(value).Trim();
            }));
        }

        private static object ReadValue(BinaryReader reader)
        {
            byte type = reader.ReadByte();
            if (type == 0x28)
            {
                // date: days since 0001-01-01 in 3 bytes
                return reader.ReadByte() == 0 ? null : (object)new DateTime(1, 1, 1).AddDays(reader.ReadUInt16() | reader.ReadByte() << 16);
            }
            if (type == 0x6F)
            {
                // datetimen: days since 1900-01-01, then 1/300 s
                reader.ReadByte();
                return reader.ReadByte() == 0 ? null : (object)new DateTime(1900, 1, 1).AddDays(reader.ReadInt32()).AddMilliseconds(reader.ReadInt32() * 10 / 3.0);
            }
            // nvarchar 0xE7, varchar 0xA7 (with a collation), varbinary 0xA5
            int maxLength = reader.ReadUInt16();
            if (type != 0xA5)
            {
                reader.ReadBytes(5);
            }
            byte[] data = null;
            if (maxLength == 0xFFFF)
            {
                // PLP: total length, then chunks of 4-byte length and bytes, ended by a 0 length
                if (reader.ReadUInt64() != ulong.MaxValue)
                {
                    MemoryStream chunks = new MemoryStream();
                    for (int length; (length = reader.ReadInt32()) > 0; )
                    {
                        chunks.Write(reader.ReadBytes(length), 0, length);
                    }
                    data = chunks.ToArray();
                }
            }
            else
            {
                int length = reader.ReadUInt16();
                data = length == 0xFFFF ? null : reader.ReadBytes(length);
            }
            if (data == null || type == 0xA5)
            {
                return data;
            }
            return (type == 0xE7 ? Encoding.Unicode : Encoding.GetEncoding(1252)).GetString(data);
        }

        private static string ReadString(BinaryReader reader, int length)
        {
            return Encoding.Unicode.GetString(reader.ReadBytes(length * 2));
        }

        private static void WriteName(BinaryWriter writer, string name)
        {
            writer.Write((byte)name.Length);
            writer.Write(Encoding.Unicode.GetBytes(name));
        }

        private static void WriteDone(BinaryWriter writer, byte token, ushort status, long count)
        {
            writer.Write(token);
            writer.Write(status);
            writer.Write((ushort)0);
            writer.Write(count);
        }

        private static void WriteResult(BinaryWriter writer, IEnumerable<DataRow> rows, params string[] columns)
        {
            // COLMETADATA: nvarchar(4000) columns
            writer.Write((byte)0x81);
            // Each column is declared nvarchar whatever its data holds, unlike SQL Server, which
            // sends each column's own type, so numbers and dates reach the client as strings.
            writer.Write((ushort)columns.Length);
            foreach (string column in columns)
            {
                writer.Write(0);
                writer.Write((ushort)1);
                writer.Write((byte)0xE7);
                writer.Write((ushort)8000);
                writer.Write(Collation);
                WriteName(writer, column);
            }
            long count = 0;
            foreach (DataRow row in rows)
            {
                writer.Write((byte)0xD1);
                foreach (string column in columns)
                {
                    byte[] value = row.IsNull(column) ? null : Encoding.Unicode.GetBytes(Convert.ToString(row[column]));
                    writer.Write((ushort)(value == null ? 0xFFFF : value.Length));
                    writer.Write(value ?? new byte[0]);
                }
                count++;
            }
            WriteDone(writer, 0xFF, 0x11, count);
        }
    }
}
