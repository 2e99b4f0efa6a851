// Stand-in for SQL Server, not SQL Server itself: a small TDS server on 127.0.0.1 that speaks only the part of
// the TDS protocol that Mono's SqlClient uses for the ESTIP service's stored procedure calls. It runs no SQL:
// each procedure call goes to MariaDB as CALL <same name>(...) in the database named at login, with the login's
// user and password; each result set comes back as a TDS result set and a MariaDB error as an ERROR token.
// Usage: dotnet SqlServer.dll <port> [MariaDB server, default 127.0.0.1]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Text.Json;
using System.Threading;
using MySqlConnector;

// Accepts TDS clients on the loopback port, one thread and Session each. A Session reads whole
// messages, dispatches on message type and buffers the full reply, then sends it in packets of the
// size asked for at login. The MariaDB connection opened at login serves all later calls and is
// disposed on disconnect. A failure becomes an ERROR token and a DONE with the error bit.
var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
listener.Start();
var mariaDb = args.Length > 1 ? args[1] : "127.0.0.1";
while (true)
{
    var client = listener.AcceptTcpClient();
    new Thread(() => Session.Run(client, mariaDb)).Start();
}

record TypeInfo(byte Type, int Length, int Scale, List<TypeInfo> Columns);

class Session
{
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // SQL_Latin1_General_CP1_CI_AS
    NetworkStream net;
    int packetSize = 4096;
    MySqlConnection db;

    public static void Run(TcpClient client, string server)
    {
        var session = new Session { net = client.GetStream() };
        try
        {
            session.Loop(server);
        }
        catch (IOException)
        {
        }
        finally
        {
            session.db?.Dispose();
            client.Dispose();
        }
    }

    void Loop(string server)
    {
        while (true)
        {
            var (type, message) = ReadMessage();
            var r = new BinaryReader(new MemoryStream(message));
            var w = new BinaryWriter(new MemoryStream());
            try
            {
                switch (type)
                {
                    case 0x12: // PRELOGIN: only ENCRYPTION, "not supported"
                        w.Write(new byte[] { 0x01, 0x00, 0x06, 0x00, 0x01, 0xFF, 0x02 });
                        break;
                    case 0x10:
                        Login(r, w, server);
                        break;
                    case 0x03:
                        Rpc(r, w);
                        break;
                    default:
                        // A SQL batch (type 0x01) lands here and gets only an empty DONE, whereas
                        // SQL Server would run it.
                        Done(w, 0xFD, 0, 0);
                        break;
                }
            }
            catch (Exception e) when (e is not IOException)
            {
                var text = e.Message;
                w.Write((byte)0xAA); // ERROR, class 16
                w.Write((ushort)(14 + text.Length * 2));
                // Error numbers are MariaDB's, or 50000 for other failures, and state and class
                // are always 1 and 16, unlike SQL Server, which sends its own numbers and
                // severities.
                w.Write((e as MySqlException)?.Number ?? 50000);
                w.Write((byte)1);
                w.Write((byte)16);
                w.Write((ushort)text.Length);
                w.Write(Encoding.Unicode.GetBytes(text));
                w.Write((short)0); // empty server and procedure names
                w.Write(0); // line number
                Done(w, type == 0x03 ? (byte)0xFE : (byte)0xFD, 2, 0);
            }
            Send(((MemoryStream)w.BaseStream).ToArray());
        }
    }

    (byte, byte[]) ReadMessage()
    {
        var body = new MemoryStream();
        byte[] header;
        do
        {
            header = ReadExact(8);
            body.Write(ReadExact((header[2] << 8 | header[3]) - 8));
        } while ((header[1] & 0x01) == 0); // the reset bit 0x08 is ignored
        return (header[0], body.ToArray());
    }

    byte[] ReadExact(int count)
    {
        var buffer = new byte[count];
        net.ReadExactly(buffer); // EndOfStreamException, an IOException, ends the session
        return buffer;
    }

    void Send(byte[] data)
    {
        for (int offset = 0, id = 1; ; id++)
        {
            var length = Math.Min(packetSize - 8, data.Length - offset);
            var last = offset + length == data.Length;
            net.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, (byte)id, 0 });
            net.Write(data, offset, length);
            offset += length;
            if (last)
            {
                return;
            }
        }
    }

    static string Chars(BinaryReader r, int count) => Encoding.Unicode.GetString(r.ReadBytes(count * 2));

    static void BVarchar(BinaryWriter w, string text)
    {
        w.Write((byte)text.Length);
        w.Write(Encoding.Unicode.GetBytes(text));
    }

    static void Done(BinaryWriter w, byte token, ushort status, long count)
    {
        w.Write(token);
        w.Write(status);
        w.Write((ushort)0);
        w.Write(count);
    }

    // LOGIN7: packet size at 8; offset and length of user name at 40, password at 44, database at 68
    string Field(BinaryReader r, int at, bool password = false)
    {
        r.BaseStream.Position = at;
        int offset = r.ReadUInt16(), length = r.ReadUInt16();
        r.BaseStream.Position = offset;
        var bytes = r.ReadBytes(length * 2);
        if (password)
        {
            bytes = bytes.Select(b => (byte)(((b ^ 0xA5) >> 4) | ((b ^ 0xA5) << 4))).ToArray();
        }
        return Encoding.Unicode.GetString(bytes);
    }

    void Login(BinaryReader r, BinaryWriter w, string server)
    {
        r.BaseStream.Position = 8;
        packetSize = r.ReadInt32();
        // MariaDB checks the credentials, and the client's packet size is taken as is, with no
        // packet-size or database ENVCHANGE sent back as SQL Server does.
        db = new MySqlConnection($"Server={server};User ID={Field(r, 40)};Password={Field(r, 44, true)};Database={Field(r, 68)};TreatTinyAsBoolean=false;DefaultCommandTimeout=0");
        db.Open();
        w.Write(new byte[] { 0xE3, 0x08, 0x00, 0x07, 0x05 }); // ENVCHANGE: SQL collation
        w.Write(Collation);
        w.Write((byte)0);
        const string program = "ESTIP SQL Server stand-in";
        w.Write((byte)0xAD); // LOGINACK: interface 1, TDS 7.4
        w.Write((ushort)(10 + program.Length * 2));
        w.Write(new byte[] { 0x01, 0x74, 0x00, 0x00, 0x04 });
        BVarchar(w, program);
        w.Write(new byte[] { 1, 0, 0, 0 });
        Done(w, 0xFD, 0, 0);
    }

    void Rpc(BinaryReader r, BinaryWriter w)
    {
        r.BaseStream.Position = r.ReadInt32(); // skip ALL_HEADERS
        var procedure = Chars(r, r.ReadUInt16());
        r.ReadUInt16(); // option flags
        var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        while (r.BaseStream.Position < r.BaseStream.Length)
        {
            var name = Chars(r, r.ReadByte()).TrimStart('@');
            r.ReadByte(); // status
            values[name] = ReadValue(r, ReadType(r));
        }

        var names = new List<string>();
        using (var command = new MySqlCommand("SELECT PARAMETER_NAME FROM information_schema.PARAMETERS WHERE SPECIFIC_SCHEMA = DATABASE() AND SPECIFIC_NAME = @name ORDER BY ORDINAL_POSITION", db))
        {
            command.Parameters.AddWithValue("@name", procedure);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                names.Add(reader.GetString(0));
            }
        }

        using (var call = new MySqlCommand($"CALL `{procedure}`({string.Join(", ", names.Select((_, i) => "@p" + i))})", db))
        {
            for (var i = 0; i < names.Count; i++)
            {
                // Arguments are matched to MariaDB's parameters by name: a missing one is passed
                // as null and an unknown one is dropped, where SQL Server raises an error for an
                // unknown name.
                call.Parameters.AddWithValue("@p" + i, values.GetValueOrDefault(names[i]));
            }
            using var reader = call.ExecuteReader();
            do
            {
                if (reader.FieldCount > 0)
                {
                    WriteResult(w, reader);
                }
            } while (reader.NextResult());
        }
        // Always 0 here, not the procedure's RETURN value as in SQL Server.
        w.Write((byte)0x79); // RETURNSTATUS 0
        w.Write(0);
        Done(w, 0xFE, 0, 0);
    }

    static TypeInfo ReadType(BinaryReader r)
    {
        var type = r.ReadByte();
        switch (type)
        {
            case 0x26: // INTN
                return new TypeInfo(type, r.ReadByte(), 0, null);
            case 0x6A: // DECIMALN, NUMERICN: length, precision, scale
            case 0x6C:
                r.ReadBytes(2);
                return new TypeInfo(type, 17, r.ReadByte(), null);
            case 0xE7: // NVARCHAR: max length, collation
                var length = r.ReadUInt16();
                r.ReadBytes(5);
                return new TypeInfo(type, length, 0, null);
            case 0xF3: // table-valued: three name parts, columns, end token
                for (var i = 0; i < 3; i++)
                {
                    r.ReadBytes(r.ReadByte() * 2);
                }
                var columns = new List<TypeInfo>();
                for (int count = r.ReadUInt16(); count != 0xFFFF && count > 0; count--)
                {
                    r.ReadBytes(6); // user type, flags
                    columns.Add(ReadType(r));
                    r.ReadBytes(r.ReadByte() * 2);
                }
                r.ReadByte();
                return new TypeInfo(type, 0, 0, columns);
        }
        throw new NotSupportedException($"TDS type 0x{type:X2} is not supported by the stand-in");
    }

    // A table-valued parameter becomes one JSON text: an array of rows, each an array of its column values
    static object ReadValue(BinaryReader r, TypeInfo type)
    {
        if (type.Type == 0xF3)
        {
            var rows = new List<object[]>();
            while (r.ReadByte() == 0x01)
            {
                rows.Add(type.Columns.Select(c => ReadValue(r, c)).ToArray());
            }
            return JsonSerializer.Serialize(rows);
        }
        if (type.Type == 0xE7)
        {
            if (type.Length != 0xFFFF)
            {
                int length = r.ReadUInt16();
                return length == 0xFFFF ? null : Chars(r, length / 2);
            }
            if (r.ReadUInt64() == ulong.MaxValue) // PLP: total length, chunks, terminator
            {
                return null;
            }
            var text = new MemoryStream();
            for (int chunk; (chunk = r.ReadInt32()) > 0;)
            {
                text.Write(r.ReadBytes(chunk));
            }
            return Encoding.Unicode.GetString(text.ToArray());
        }
        var bytes = r.ReadBytes(r.ReadByte());
        if (bytes.Length == 0)
        {
            return null;
        }
        if (type.Type == 0x26)
        {
            return bytes.Length switch { 1 => bytes[0], 2 => BitConverter.ToInt16(bytes), 4 => BitConverter.ToInt32(bytes), _ => BitConverter.ToInt64(bytes) };
        }
        var value = (decimal)new BigInteger(bytes.AsSpan(1), true) / (decimal)Math.Pow(10, type.Scale);
        return bytes[0] == 1 ? value : -value;
    }

    static void WriteResult(BinaryWriter w, MySqlDataReader reader)
    {
        var schema = reader.GetColumnSchema();
        var kinds = new byte[reader.FieldCount];
        w.Write((byte)0x81); // COLMETADATA
        w.Write((ushort)reader.FieldCount);
        for (var i = 0; i < reader.FieldCount; i++)
        {
            w.Write(0);
            w.Write((ushort)1); // nullable
            // Every integer column goes out as an 8-byte INTN, every date as DATETIME, every
            // decimal with precision 38 and all else as NVARCHAR(MAX), not the declared column
            // types SQL Server would report.
            kinds[i] = Type.GetTypeCode(reader.GetFieldType(i)) switch
            {
                >= TypeCode.SByte and <= TypeCode.UInt64 => (byte)0x26,
                TypeCode.Decimal => (byte)0x6A,
                TypeCode.DateTime => (byte)0x6F,
                _ => (byte)0xE7
            };
            w.Write(kinds[i]);
            switch (kinds[i])
            {
                case 0x26:
                case 0x6F:
                    w.Write((byte)8);
                    break;
                case 0x6A:
                    w.Write(new byte[] { 17, 38, (byte)(schema[i].NumericScale ?? 0) });
                    break;
                default:
                    w.Write((ushort)0xFFFF); // NVARCHAR(MAX)
                    w.Write(Collation);
                    break;
            }
            BVarchar(w, reader.GetName(i));
        }

        long count = 0;
        while (reader.Read())
        {
            count++;
            w.Write((byte)0xD1); // ROW
            for (var i = 0; i < reader.FieldCount; i++)
            {
                var value = reader.IsDBNull(i) ? null : reader.GetValue(i);
                if (kinds[i] == 0xE7)
                {
                    var text = value == null ? null : Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                    w.Write(text == null ? -1L : text.Length);
                    if (text?.Length > 0)
                    {
                        w.Write(text.Length);
                        w.Write(text);
                    }
                    if (text != null)
                    {
                        w.Write(0);
                    }
                }
                else if (value == null)
                {
                    w.Write((byte)0);
                }
                else if (kinds[i] == 0x26)
                {
                    w.Write((byte)8);
                    w.Write(Convert.ToInt64(value));
                }
                else if (kinds[i] == 0x6F)
                {
                    var date = (DateTime)value;
                    w.Write((byte)8);
                    w.Write((int)(date.Date - new DateTime(1900, 1, 1)).TotalDays);
                    w.Write((uint)(date.TimeOfDay.Ticks * 300 / TimeSpan.TicksPerSecond));
                }
                else
                {
                    var number = (decimal)value;
                    var magnitude = new byte[16];
                    BigInteger.Parse(Math.Abs(number).ToString("F" + (schema[i].NumericScale ?? 0), CultureInfo.InvariantCulture).Replace(".", "")).TryWriteBytes(magnitude, out _, true);
                    w.Write((byte)17);
                    w.Write((byte)(number >= 0 ? 1 : 0));
                    w.Write(magnitude);
                }
            }
        }
        Done(w, 0xFF, 0x11, count); // DONEINPROC, more and count
    }
}
