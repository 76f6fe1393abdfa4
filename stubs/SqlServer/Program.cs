// Stand-in for SQL Server, which can't be had here. It listens on 127.0.0.1:1433, answers the part of
// MS-TDS 7.4 that System.Data.SqlClient sends for DZService (PRELOGIN, LOGIN7, RPC stored procedure calls)
// and runs each call on MariaDB through MySqlConnector: the login's user, password and database open the
// MariaDB connection, and rows, counts, output values and errors come from MariaDB.
using System.Data;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MySqlConnector;

var listener = new TcpListener(IPAddress.Loopback, 1433);
listener.Start();
while (true)
{
    var client = listener.AcceptTcpClient();
    new Thread(() => new Session(client).Run()).Start();
}

/// <summary>A TDS type: its code, maximum length, precision and scale.</summary>
record TdsType(byte Code, int Length, byte Precision = 0, byte Scale = 0)
{
    public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    public static readonly TdsType Text = new(0xE7, 8000), BigInt = new(0x26, 8);
    const byte NVarChar = 0xE7, IntN = 0x26;

    public static TdsType Read(BinaryReader r)
    {
        byte code = r.ReadByte();
        if (code == NVarChar) { var t = new TdsType(code, r.ReadUInt16()); r.ReadBytes(5); return t; }
        if (code == IntN) return new TdsType(code, r.ReadByte());
        if (code is 0x6A or 0x6C) return new TdsType(code, r.ReadByte(), r.ReadByte(), r.ReadByte());
        // Only nvarchar, intn and decimal/numeric parameters are read here; any other type ends
        // the call with NotSupportedException, whereas SQL Server accepts the other TDS parameter
        // types.
        throw new NotSupportedException($"TDS type 0x{code:X2}");
    }

    public void Write(BinaryWriter w)
    {
        w.Write(Code);
        if (Code == NVarChar) { w.Write((ushort)Length); w.Write(Collation); }
        else if (Code == IntN) w.Write((byte)Length);
        else { w.Write((byte)Length); w.Write(Precision); w.Write(Scale); }
    }

    public object ReadValue(BinaryReader r)
    {
        if (Code == NVarChar && Length == 0xFFFF)
        {
            if (r.ReadUInt64() == ulong.MaxValue) return null;
            var bytes = new MemoryStream();
            for (uint n; (n = r.ReadUInt32()) != 0;) bytes.Write(r.ReadBytes((int)n));
            return Encoding.Unicode.GetString(bytes.ToArray());
        }
        if (Code == NVarChar)
        {
            int n = r.ReadUInt16();
            return n == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(n));
        }
        int len = r.ReadByte();
        if (len == 0) return null;
        if (Code == IntN) return len == 1 ? r.ReadByte() : len == 2 ? r.ReadInt16() : len == 4 ? r.ReadInt32() : r.ReadInt64();
        bool positive = r.ReadByte() == 1;
        var digits = r.ReadBytes(len - 1).Concat(new byte[16]).ToArray();
        return new decimal(BitConverter.ToInt32(digits, 0), BitConverter.ToInt32(digits, 4), BitConverter.ToInt32(digits, 8), !positive, Scale);
    }

    public void WriteValue(BinaryWriter w, object value)
    {
        if (Code == NVarChar)
        {
            var bytes = value == null ? null : Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
            if (Length != 0xFFFF) { w.Write((ushort)(bytes?.Length ?? 0xFFFF)); if (bytes != null) w.Write(bytes); }
            else if (bytes == null) w.Write(ulong.MaxValue);
            else { w.Write((ulong)bytes.Length); w.Write((uint)bytes.Length); w.Write(bytes); w.Write(0u); }
            return;
        }
        if (value == null) { w.Write((byte)0); return; }
        w.Write((byte)Length);
        if (Code == IntN) w.Write(BitConverter.GetBytes(Convert.ToInt64(value)), 0, Length);
        else
        {
            decimal d = decimal.Round(Convert.ToDecimal(value), Scale) * (decimal)Math.Pow(10, Scale);
            int[] bits = decimal.GetBits(decimal.Truncate(d));
            w.Write((byte)(d < 0 ? 0 : 1));
            var digits = new byte[Length - 1];
            Buffer.BlockCopy(bits, 0, digits, 0, Math.Min(12, digits.Length));
            w.Write(digits);
        }
    }

    /// <summary>Whole numbers and decimals as numbers, the rest as text.</summary>
    public static TdsType For(Type type, int? scale) =>
        type == typeof(decimal) ? new TdsType(0x6A, 17, 38, (byte)(scale ?? 0))
        : Type.GetTypeCode(type) is >= TypeCode.SByte and <= TypeCode.UInt64 ? BigInt : Text;
}

class Session
{
    const int PacketSize = 4096;
    readonly TcpClient client;
    readonly Stream stream;
    MySqlConnection db;
    byte packetId;

    public Session(TcpClient client)
    {
        this.client = client;
        stream = client.GetStream();
    }

    public void Run()
    {
        try
        {
            while (true)
            {
                var message = ReadMessage(out byte type);
                var reply = new BinaryWriter(new MemoryStream());
                // Only PRELOGIN, LOGIN7 and RPC are served; a SQL batch or any other message gets
                // error 50000 here, whereas SQL Server runs batches.
                if (type == 0x12) PreLogin(reply);
                else if (type == 0x10) Login(reply, message);
                else if (type == 0x03) Rpc(reply, message);
                else Error(reply, 50000, $"TDS message 0x{type:X2} is not handled here", 0xFD);
                Send(((MemoryStream)reply.BaseStream).ToArray());
                if (db == null && type == 0x10) break;
            }
        }
        catch (EndOfStreamException) { }
        catch (IOException) { }
        finally
        {
            db?.Dispose();
            client.Close();
        }
    }

    byte[] ReadMessage(out byte type)
    {
        var message = new MemoryStream();
        byte status;
        do
        {
            var header = ReadExact(8);
            type = header[0];
            status = header[1];
            message.Write(ReadExact((header[2] << 8 | header[3]) - 8));
        } while ((status & 0x01) == 0);
        return message.ToArray();
    }

    byte[] ReadExact(int count)
    {
        var buffer = new byte[count];
        stream.ReadExactly(buffer);
        return buffer;
    }

    void Send(byte[] data)
    {
        int offset = 0;
        do
        {
            int n = Math.Min(PacketSize - 8, data.Length - offset);
            bool last = offset + n == data.Length;
            stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, ++packetId, 0 });
            stream.Write(data, offset, n);
            offset += n;
        } while (offset < data.Length);
    }

    static void PreLogin(BinaryWriter w)
    {
        // VERSION at 11 (6 bytes), ENCRYPTION at 17 (1 byte): 0x02, not supported, so the stream stays plain.
        w.Write(new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 11, 0, 0, 0, 0, 0, 0x02 });
    }

    void Login(BinaryWriter w, byte[] m)
    {
        string Field(int at) => Encoding.Unicode.GetString(m, BitConverter.ToUInt16(m, at), BitConverter.ToUInt16(m, at + 2) * 2);
        var password = new byte[BitConverter.ToUInt16(m, 46) * 2];
        for (int i = 0; i < password.Length; i++)
        {
            int b = m[BitConverter.ToUInt16(m, 44) + i] ^ 0xA5;
            password[i] = (byte)((b >> 4) | (b << 4));
        }
        string user = Field(40), database = Field(68);
        var builder = new MySqlConnectionStringBuilder { Server = "127.0.0.1", UserID = user, Password = Encoding.Unicode.GetString(password), Database = database };
        try
        {
            db = new MySqlConnection(builder.ConnectionString);
            db.Open();
        }
        catch (MySqlException)
        {
            db = null;
            Error(w, 18456, $"Login failed for user '{user}'.", 0xFD);
            return;
        }
        EnvChange(w, 1, database);
        Token(w, 0xE3, t => { t.Write((byte)7); t.Write((byte)5); t.Write(TdsType.Collation); t.Write((byte)0); });
        // LOGINACK names the server "MariaDB" with a fixed version, not SQL Server's own program
        // name and build.
        Token(w, 0xAD, t => { t.Write((byte)1); t.Write(new byte[] { 0x74, 0, 0, 0x04 }); BVarChar(t, "MariaDB"); t.Write(new byte[] { 11, 0, 0, 0 }); });
        EnvChange(w, 4, PacketSize.ToString());
        Done(w, 0xFD, 0, 0, 0);
    }

    void Rpc(BinaryWriter w, byte[] m)
    {
        var r = new BinaryReader(new MemoryStream(m));
        r.BaseStream.Position = r.ReadUInt32(); // ALL_HEADERS
        string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadUInt16() * 2));
        r.ReadUInt16(); // option flags
        var parameters = new List<(string Name, bool Output, TdsType Type, MySqlParameter Value)>();
        while (r.BaseStream.Position < m.Length)
        {
            string parameterName = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
            bool output = (r.ReadByte() & 0x01) != 0;
            var type = TdsType.Read(r);
            var value = new MySqlParameter(parameterName.TrimStart('@'), type.ReadValue(r) ?? DBNull.Value) { Direction = output ? ParameterDirection.InputOutput : ParameterDirection.Input };
            parameters.Add((parameterName, output, type, value));
        }

        var body = new BinaryWriter(new MemoryStream());
        try
        {
            using var command = new MySqlCommand(name, db) { CommandType = CommandType.StoredProcedure };
            foreach (var p in parameters) command.Parameters.Add(p.Value);
            int affected;
            using (var reader = command.ExecuteReader())
            {
                do
                {
                    if (reader.FieldCount > 0) ResultSet(body, reader);
                } while (reader.NextResult());
                affected = reader.RecordsAffected;
            }
            Done(body, 0xFF, 0x11, 0, Math.Max(affected, 0));
            // The return status is always 0 here; SQL Server sends the procedure's RETURN value.
            body.Write((byte)0x79);
            body.Write(0);
            for (int i = 0; i < parameters.Count; i++)
            {
                if (!parameters[i].Output) continue;
                var p = parameters[i];
                var value = p.Value.Value == DBNull.Value ? null : p.Value.Value;
                body.Write((byte)0xAC);
                body.Write((ushort)i);
                BVarChar(body, p.Name);
                body.Write((byte)0x01);
                body.Write(0u);
                body.Write((ushort)0x0001);
                p.Type.Write(body);
                p.Type.WriteValue(body, value);
            }
            Done(body, 0xFE, 0, 0, 0);
            w.Write(((MemoryStream)body.BaseStream).ToArray());
        }
        catch (Exception ex)
        {
            // SQL Server's numbers where DZService reads one: duplicate key, NULL into NOT NULL.
            int number = ex is MySqlException e ? (e.Number == 1062 ? 2627 : e.Number == 1048 ? 515 : e.Number) : 50000;
            // Any number other than those two, and every message text, is MariaDB's own, not what
            // SQL Server would report for the same failure.
            Error(w, number, ex.Message, 0xFE);
        }
    }

    static void ResultSet(BinaryWriter w, MySqlDataReader reader)
    {
        var columns = reader.GetColumnSchema();
        // Result columns go out only as bigint, decimal(38, scale) or nvarchar of 8000 bytes, so
        // dates and other types reach the client as text; SQL Server describes each column with
        // its own type.
        var types = columns.Select(c => TdsType.For(c.DataType, c.NumericScale)).ToArray();
        w.Write((byte)0x81);
        w.Write((ushort)columns.Count);
        for (int i = 0; i < columns.Count; i++)
        {
            w.Write(0u);
            w.Write((ushort)0x0001);
            types[i].Write(w);
            BVarChar(w, columns[i].ColumnName);
        }
        long rows = 0;
        while (reader.Read())
        {
            w.Write((byte)0xD1);
            for (int i = 0; i < columns.Count; i++) types[i].WriteValue(w, reader.IsDBNull(i) ? null : reader.GetValue(i));
            rows++;
        }
        Done(w, 0xFF, 0x11, 0xC1, rows);
    }

    static void Error(BinaryWriter w, int number, string message, byte done)
    {
        Token(w, 0xAA, t =>
        {
            t.Write(number);
            t.Write((byte)1);
            // State is always 1 and severity always 16, whatever the failure; SQL Server sends
            // each error's own state and severity.
            t.Write((byte)16);
            t.Write((ushort)message.Length);
            t.Write(Encoding.Unicode.GetBytes(message));
            BVarChar(t, "127.0.0.1");
            BVarChar(t, "");
            t.Write(0);
        });
        Done(w, done, 0x02, 0, 0);
    }

    static void EnvChange(BinaryWriter w, byte type, string value) =>
        Token(w, 0xE3, t => { t.Write(type); BVarChar(t, value); BVarChar(t, ""); });

    /// <summary>A token with a 2-byte length.</summary>
    static void Token(BinaryWriter w, byte type, Action<BinaryWriter> body)
    {
        w.Write(type);
        var t = new BinaryWriter(new MemoryStream());
        body(t);
        w.Write((ushort)t.BaseStream.Length);
        w.Write(((MemoryStream)t.BaseStream).ToArray());
    }

    static void Done(BinaryWriter w, byte token, ushort status, ushort command, long rows)
    {
        w.Write(token);
        w.Write(status);
        w.Write(command);
        w.Write(rows);
    }

    static void BVarChar(BinaryWriter w, string s)
    {
        w.Write((byte)s.Length);
        w.Write(Encoding.Unicode.GetBytes(s));
    }
}
