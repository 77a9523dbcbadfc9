// Part of the SQL Server stand-in (not part of the product): one client connection, speaking
// TDS 7.4 (PRELOGIN without encryption, LOGIN7, SQL batches, sp_executesql RPCs).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    public class Session
    {
        const byte Batch = 0x01, Rpc = 0x03, Reply = 0x04, Attention = 0x06, Login7 = 0x10, Sspi = 0x11, PreLogin = 0x12;
        const ushort DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
        const int PacketSize = 4096;
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        static readonly DateTime SqlEpoch = new DateTime(1900, 1, 1);

        enum Kind { Int, BigInt, Float, Text, Binary, DateTime }

        private readonly TcpClient client;
        private readonly Stream stream;
        private readonly Catalogs catalogs;
        private SqliteConnection db;
        private byte packetId;

        public Session(TcpClient client, Catalogs catalogs)
        {
            this.client = client;
            this.stream = client.GetStream();
            this.catalogs = catalogs;
        }

        public void Run()
        {
            try
            {
                byte type;
                byte[] message;
                while ((message = ReadMessage(out type)) != null)
                {
                    var reply = new MemoryStream();
                    var w = new BinaryWriter(reply);
                    switch (type)
                    {
                        case PreLogin: WritePreLogin(w); break;
                        case Login7: WriteLogin(w, message); break;
                        case Sspi: break;
                        case Batch: RunBatch(w, message); break;
                        case Rpc: RunRpc(w, message); break;
                        case Attention: WriteDone(w, 0xFD, DoneAttention, 0, 0); break;
                        default: throw new InvalidDataException("packet type " + type);
                    }
                    if (reply.Length > 0)
                    {
                        Send(reply.ToArray());
                    }
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
            }
            finally
            {
                if (db != null) db.Dispose();
                client.Close();
            }
        }

        // ---------- packets ----------

        private byte[] ReadMessage(out byte type)
        {
            var message = new MemoryStream();
            type = 0;
            while (true)
            {
                byte[] header = ReadExactly(8);
                if (header == null) return null;
                type = header[0];
                int length = (header[2] << 8) | header[3];
                byte[] body = ReadExactly(length - 8);
                if (body == null) return null;
                message.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0) return message.ToArray();
            }
        }

        private byte[] ReadExactly(int count)
        {
            byte[] buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n <= 0) return null;
                read += n;
            }
            return buffer;
        }

        private void Send(byte[] data)
        {
            int offset = 0;
            do
            {
                int size = Math.Min(PacketSize - 8, data.Length - offset);
                bool last = offset + size == data.Length;
                byte[] packet = new byte[size + 8];
                packet[0] = Reply;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((size + 8) >> 8);
                packet[3] = (byte)(size + 8);
                packet[6] = ++packetId;
                Array.Copy(data, offset, packet, 8, size);
                stream.Write(packet, 0, packet.Length);
                offset += size;
            } while (offset < data.Length);
            stream.Flush();
        }

        // ---------- PRELOGIN and LOGIN7 ----------

        private static void WritePreLogin(BinaryWriter w)
        {
            // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS (off)
            byte[][] options = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                w.Write((byte)i);
                WriteUInt16BE(w, offset);
                WriteUInt16BE(w, options[i].Length);
                offset += options[i].Length;
            }
            w.Write((byte)0xFF);
            foreach (byte[] option in options) w.Write(option);
        }

        private void WriteLogin(BinaryWriter w, byte[] login)
        {
            int offset = BitConverter.ToUInt16(login, 68), chars = BitConverter.ToUInt16(login, 70);
            string catalog = chars > 0 ? Encoding.Unicode.GetString(login, offset, chars * 2) : "master";
            db = catalogs.Open(catalog);

            WriteEnvChange(w, 1, catalog, "master");
            var collation = new MemoryStream();
            collation.WriteByte(7);
            collation.WriteByte((byte)Collation.Length);
            collation.Write(Collation, 0, Collation.Length);
            collation.WriteByte(0);
            w.Write((byte)0xE3);
            w.Write((ushort)collation.Length);
            w.Write(collation.ToArray());
            WriteEnvChange(w, 4, PacketSize.ToString(CultureInfo.InvariantCulture), PacketSize.ToString(CultureInfo.InvariantCulture));

            var ack = new MemoryStream();
            var a = new BinaryWriter(ack);
            a.Write((byte)1);
            a.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            WriteBVarChar(a, "Microsoft SQL Server");
            a.Write(new byte[] { 15, 0, 0x07, 0xD0 });
            w.Write((byte)0xAD);
            w.Write((ushort)ack.Length);
            w.Write(ack.ToArray());
            WriteDone(w, 0xFD, 0, 0, 0);
        }

        private static void WriteEnvChange(BinaryWriter w, byte type, string newValue, string oldValue)
        {
            w.Write((byte)0xE3);
            w.Write((ushort)(1 + 1 + newValue.Length * 2 + 1 + oldValue.Length * 2));
            w.Write(type);
            WriteBVarChar(w, newValue);
            WriteBVarChar(w, oldValue);
        }

        // ---------- requests ----------

        private void RunBatch(BinaryWriter w, byte[] message)
        {
            int headers = BitConverter.ToInt32(message, 0);
            string sql = Encoding.Unicode.GetString(message, headers, message.Length - headers);
            Execute(w, sql, new List<SqliteParameter>(), 0xFD);
        }

        private void RunRpc(BinaryWriter w, byte[] message)
        {
            var r = new BinaryReader(new MemoryStream(message));
            r.ReadBytes(BitConverter.ToInt32(message, 0));
            ushort nameLength = r.ReadUInt16();
            string procedure = nameLength == 0xFFFF ? (r.ReadUInt16() == 10 ? "sp_executesql" : "?") : ReadChars(r, nameLength);
            r.ReadUInt16();
            var values = new List<KeyValuePair<string, object>>();
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                string name = ReadChars(r, r.ReadByte());
                r.ReadByte();
                values.Add(new KeyValuePair<string, object>(name, ReadValue(r)));
            }
            if (!procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) || values.Count == 0)
            {
                WriteError(w, 2812, "Could not find stored procedure '" + procedure + "'.");
                WriteDone(w, 0xFE, DoneError, 0, 0);
                return;
            }
            var parameters = new List<SqliteParameter>();
            for (int i = 2; i < values.Count; i++)
            {
                object value = values[i].Value is DateTime ? ((DateTime)values[i].Value).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) : values[i].Value;
                parameters.Add(new SqliteParameter(values[i].Key, value ?? DBNull.Value));
            }
            if (Execute(w, (string)values[0].Value, parameters, 0xFF))
            {
                w.Write((byte)0x79);
                w.Write(0);
                WriteDone(w, 0xFE, 0, 0, 0);
            }
            else
            {
                WriteDone(w, 0xFE, DoneError, 0, 0);
            }
        }

        /// <summary>Runs one statement; writes its result set or row count, or an ERROR token.</summary>
        private bool Execute(BinaryWriter w, string sql, List<SqliteParameter> parameters, byte doneToken)
        {
            string statement = TSql.ToSqlite(sql);
            string verb = statement.TrimStart().Split(' ', '\t', '\r', '\n')[0].ToUpperInvariant();
            ushort command = (ushort)(verb == "SELECT" ? 0xC1 : verb == "INSERT" ? 0xC3 : verb == "DELETE" ? 0xC4 : verb == "UPDATE" ? 0xC5 : 0);
            var rows = new List<object[]>();
            string[] names, declared;
            int affected;
            try
            {
                using (var sqlite = db.CreateCommand())
                {
                    sqlite.CommandText = statement;
                    sqlite.Parameters.AddRange(parameters);
                    using (var reader = sqlite.ExecuteReader())
                    {
                        names = new string[reader.FieldCount];
                        declared = new string[reader.FieldCount];
                        for (int i = 0; i < names.Length; i++)
                        {
                            names[i] = reader.GetName(i);
                            declared[i] = reader.GetDataTypeName(i);
                        }
                        while (reader.Read())
                        {
                            var row = new object[names.Length];
                            reader.GetValues(row);
                            rows.Add(row);
                        }
                        affected = reader.RecordsAffected;
                    }
                }
            }
            catch (SqliteException ex)
            {
                WriteError(w, 50000, ex.Message);
                if (doneToken == 0xFD) WriteDone(w, 0xFD, DoneError, command, 0);
                return false;
            }
            if (names.Length == 0)
            {
                WriteDone(w, doneToken, DoneCount, command, Math.Max(affected, 0));
                return true;
            }
            Kind[] kinds = new Kind[names.Length];
            for (int i = 0; i < kinds.Length; i++) kinds[i] = KindOf(declared[i], rows, i);
            WriteColumns(w, names, kinds);
            foreach (object[] row in rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < row.Length; i++) WriteValue(w, kinds[i], row[i]);
            }
            WriteDone(w, doneToken, DoneCount, command, rows.Count);
            return true;
        }

        // ---------- values ----------

        private static object ReadValue(BinaryReader r)
        {
            byte type = r.ReadByte();
            switch (type)
            {
                case 0x26: // INTN
                case 0x6F: // DATETIMN
                case 0x68: // BITN
                case 0x6D: // FLTN
                    {
                        r.ReadByte();
                        byte length = r.ReadByte();
                        byte[] data = r.ReadBytes(length);
                        if (length == 0) return null;
                        if (type == 0x6F)
                        {
                            int days = BitConverter.ToInt32(data, 0);
                            long ticks = length == 8 ? BitConverter.ToUInt32(data, 4) : BitConverter.ToUInt16(data, 2) * 18000L;
                            return SqlEpoch.AddDays(length == 8 ? days : BitConverter.ToUInt16(data, 0)).AddTicks(ticks * TimeSpan.TicksPerSecond / 300);
                        }
                        if (type == 0x6D) return length == 8 ? BitConverter.ToDouble(data, 0) : BitConverter.ToSingle(data, 0);
                        return length == 1 ? data[0] : length == 2 ? BitConverter.ToInt16(data, 0) : length == 4 ? BitConverter.ToInt32(data, 0) : BitConverter.ToInt64(data, 0);
                    }
                case 0xE7: // NVARCHAR
                case 0xEF: // NCHAR
                case 0xA7: // BIGVARCHAR
                case 0xAF: // BIGCHAR
                case 0xA5: // BIGVARBINARY
                case 0xAD: // BIGBINARY
                    {
                        ushort max = r.ReadUInt16();
                        bool text = type != 0xA5 && type != 0xAD;
                        if (text) r.ReadBytes(5);
                        byte[] data;
                        if (max == 0xFFFF)
                        {
                            data = ReadPlp(r);
                        }
                        else
                        {
                            ushort length = r.ReadUInt16();
                            data = length == 0xFFFF ? null : r.ReadBytes(length);
                        }
                        return data == null || !text ? data : (object)(type == 0xE7 || type == 0xEF ? Encoding.Unicode.GetString(data) : Encoding.UTF8.GetString(data));
                    }
                case 0x22: // IMAGE
                case 0x23: // TEXT
                case 0x63: // NTEXT
                    {
                        r.ReadInt32();
                        if (type != 0x22) r.ReadBytes(5);
                        int length = r.ReadInt32();
                        if (length < 0) return null;
                        byte[] data = r.ReadBytes(length);
                        return type == 0x22 ? data : (object)(type == 0x63 ? Encoding.Unicode.GetString(data) : Encoding.UTF8.GetString(data));
                    }
                default:
                    throw new InvalidDataException("parameter type 0x" + type.ToString("X2"));
            }
        }

        private static byte[] ReadPlp(BinaryReader r)
        {
            ulong total = r.ReadUInt64();
            if (total == ulong.MaxValue) return null;
            var data = new MemoryStream();
            int chunk;
            while ((chunk = r.ReadInt32()) > 0) data.Write(r.ReadBytes(chunk), 0, chunk);
            return data.ToArray();
        }

        private static Kind KindOf(string declared, List<object[]> rows, int column)
        {
            string t = (declared ?? "").ToUpperInvariant();
            if (t.Contains("DATE")) return Kind.DateTime;
            if (t.Contains("CHAR") || t.Contains("TEXT") || t.Contains("CLOB")) return Kind.Text;
            if (t.Contains("IMAGE") || t.Contains("BINARY") || rows.Exists(row => row[column] is byte[])) return Kind.Binary;
            if (t.Contains("REAL") || t.Contains("FLOA") || t.Contains("DOUB")) return Kind.Float;
            if (t.Contains("INT") || rows.Exists(row => row[column] is long))
            {
                return t == "BIGINT" || rows.Exists(row => row[column] is long && ((long)row[column] > int.MaxValue || (long)row[column] < int.MinValue)) ? Kind.BigInt : Kind.Int;
            }
            if (rows.Exists(row => row[column] is double)) return Kind.Float;
            return Kind.Text;
        }

        private static void WriteColumns(BinaryWriter w, string[] names, Kind[] kinds)
        {
            w.Write((byte)0x81);
            w.Write((ushort)names.Length);
            for (int i = 0; i < names.Length; i++)
            {
                w.Write(0);
                w.Write((ushort)0x0001);
                switch (kinds[i])
                {
                    case Kind.Int: w.Write((byte)0x26); w.Write((byte)4); break;
                    case Kind.BigInt: w.Write((byte)0x26); w.Write((byte)8); break;
                    case Kind.Float: w.Write((byte)0x6D); w.Write((byte)8); break;
                    case Kind.DateTime: w.Write((byte)0x6F); w.Write((byte)8); break;
                    case Kind.Text: w.Write((byte)0xE7); w.Write((ushort)0xFFFF); w.Write(Collation); break;
                    case Kind.Binary: w.Write((byte)0xA5); w.Write((ushort)0xFFFF); break;
                }
                WriteBVarChar(w, names[i]);
            }
        }

        private static void WriteValue(BinaryWriter w, Kind kind, object value)
        {
            if (value == null || value is DBNull)
            {
                if (kind == Kind.Text || kind == Kind.Binary) w.Write(ulong.MaxValue);
                else w.Write((byte)0);
                return;
            }
            switch (kind)
            {
                case Kind.Int: w.Write((byte)4); w.Write(Convert.ToInt32(value, CultureInfo.InvariantCulture)); break;
                case Kind.BigInt: w.Write((byte)8); w.Write(Convert.ToInt64(value, CultureInfo.InvariantCulture)); break;
                case Kind.Float: w.Write((byte)8); w.Write(Convert.ToDouble(value, CultureInfo.InvariantCulture)); break;
                case Kind.DateTime:
                    {
                        DateTime time = DateTime.Parse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                        w.Write((byte)8);
                        w.Write((int)(time.Date - SqlEpoch).TotalDays);
                        w.Write((uint)Math.Round(time.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond));
                        break;
                    }
                default:
                    {
                        byte[] data = value as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                        w.Write((ulong)data.Length);
                        if (data.Length > 0)
                        {
                            w.Write(data.Length);
                            w.Write(data);
                        }
                        w.Write(0);
                        break;
                    }
            }
        }

        // ---------- tokens ----------

        private static void WriteDone(BinaryWriter w, byte token, ushort status, ushort command, long count)
        {
            w.Write(token);
            w.Write(status);
            w.Write(command);
            w.Write(count);
        }

        private static void WriteError(BinaryWriter w, int number, string text)
        {
            var error = new MemoryStream();
            var e = new BinaryWriter(error);
            e.Write(number);
            e.Write((byte)1);
            e.Write((byte)16);
            e.Write((ushort)text.Length);
            e.Write(Encoding.Unicode.GetBytes(text));
            WriteBVarChar(e, "localhost");
            WriteBVarChar(e, "");
            e.Write(1);
            w.Write((byte)0xAA);
            w.Write((ushort)error.Length);
            w.Write(error.ToArray());
        }

        private static void WriteBVarChar(BinaryWriter w, string text)
        {
            w.Write((byte)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
        }

        private static void WriteUInt16BE(BinaryWriter w, int value)
        {
            w.Write((byte)(value >> 8));
            w.Write((byte)value);
        }

        private static string ReadChars(BinaryReader r, int chars)
        {
            return Encoding.Unicode.GetString(r.ReadBytes(chars * 2));
        }
    }
}
