// One client connection of the SQL Server stand-in: PRELOGIN (no encryption), LOGIN7 (any login
// is accepted), SQL batches and RPC calls of stored procedures by name, answered with TDS 7.4
// tokens in packets no larger than the client's packet size.
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using Npgsql;
using NpgsqlTypes;

namespace SqlServer;

class TdsSession
{
    const byte Prelogin = 0x12, Login7 = 0x10, SqlBatch = 0x01, Rpc = 0x03, Attention = 0x06, Reply = 0x04;
    const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttn = 0x20;

    readonly TcpClient client;
    readonly NetworkStream stream;
    readonly string sPgConnection;
    NpgsqlConnection pg;
    int iPacketSize = 4096;

    public TdsSession(TcpClient client, string sPgConnection)
    {
        this.client = client;
        stream = client.GetStream();
        this.sPgConnection = sPgConnection;
    }

    public void Run()
    {
        try
        {
            while (ReadMessage(out byte type, out byte[] payload))
            {
                var w = new TokenWriter();
                if (type == Prelogin) WritePrelogin(w);
                else if (type == Login7) Login(payload, w);
                else if (type == SqlBatch) ExecuteBatch(Encoding.Unicode.GetString(payload, HeadersLength(payload), payload.Length - HeadersLength(payload)), w);
                else if (type == Rpc) ExecuteRpc(payload, w);
                else if (type == Attention) w.Done(0xFD, DoneAttn, 0);
                else { w.Error("unsupported TDS message " + type); w.Done(0xFD, DoneError, 0); }
                Send(w.ToArray());
            }
        }
        catch (Exception ex) when (!(ex is IOException))
        {
            Console.Error.WriteLine("connection closed: " + ex.Message);
        }
        catch (IOException) { }
        finally
        {
            pg?.Dispose();
            client.Dispose();
        }
    }

    bool ReadMessage(out byte type, out byte[] payload)
    {
        var message = new MemoryStream();
        var header = new byte[8];
        type = 0;
        byte status = 0;
        while ((status & 0x01) == 0)
        {
            if (!ReadExactly(header)) { payload = null; return false; }
            type = header[0];
            status = header[1];
            var body = new byte[((header[2] << 8) | header[3]) - 8];
            if (!ReadExactly(body)) { payload = null; return false; }
            message.Write(body);
        }
        payload = message.ToArray();
        return true;
    }

    bool ReadExactly(byte[] buffer)
    {
        for (int iRead = 0, n; iRead < buffer.Length; iRead += n)
            if ((n = stream.Read(buffer, iRead, buffer.Length - iRead)) == 0) return false;
        return true;
    }

    void Send(byte[] data)
    {
        int iChunk = iPacketSize - 8;
        byte iPacketId = 1;
        for (int iOffset = 0; iOffset < data.Length || iOffset == 0; iOffset += iChunk)
        {
            int n = Math.Min(iChunk, data.Length - iOffset);
            bool bLast = iOffset + n >= data.Length;
            var packet = new byte[n + 8];
            packet[0] = Reply;
            packet[1] = (byte)(bLast ? 0x01 : 0x00);
            packet[2] = (byte)((n + 8) >> 8);
            packet[3] = (byte)(n + 8);
            // Bytes 4 and 5 of each header, the server process id, stay 0 here. SQL Server fills
            // in the session's id.
            packet[6] = iPacketId++;
            Array.Copy(data, iOffset, packet, 8, n);
            stream.Write(packet);
            if (bLast) break;
        }
    }

    static int HeadersLength(byte[] payload) => BitConverter.ToInt32(payload, 0);

    static void WritePrelogin(TokenWriter w)
    {
        // VERSION 11.0, ENCRYPTION not supported, INSTOPT ok, THREADID, MARS off.
        byte[][] options = { new byte[] { 11, 0, 0, 0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
        int iOffset = options.Length * 5 + 1;
        for (int i = 0; i < options.Length; i++)
        {
            w.Byte((byte)i);
            w.BigEndian16(iOffset);
            w.BigEndian16(options[i].Length);
            iOffset += options[i].Length;
        }
        w.Byte(0xFF);
        foreach (byte[] option in options) w.Bytes(option);
    }

    void Login(byte[] payload, TokenWriter w)
    {
        iPacketSize = BitConverter.ToInt32(payload, 8);
        pg = new NpgsqlConnection(sPgConnection);
        pg.Open();
        // The database change always reports GalveZo, coming from master, whatever database the
        // login asked for. SQL Server switches to the database the login names.
        w.EnvChange(1, Encoding.Unicode.GetBytes("GalveZo"), Encoding.Unicode.GetBytes("master"), true);
        w.EnvChange(7, TokenWriter.Collation, Array.Empty<byte>(), false);
        w.EnvChange(4, Encoding.Unicode.GetBytes(iPacketSize.ToString()), Encoding.Unicode.GetBytes("4096"), true);
        byte[] progName = Encoding.Unicode.GetBytes("SQL Server stand-in");
        w.Byte(0xAD);
        w.UInt16(1 + 4 + 1 + progName.Length + 4);
        w.Byte(1);
        w.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
        w.Byte((byte)(progName.Length / 2));
        w.Bytes(progName);
        w.Bytes(new byte[] { 11, 0, 0, 0 });
        w.Done(0xFD, 0, 0);
    }

    void ExecuteBatch(string sBatch, TokenWriter w)
    {
        try
        {
            List<string> statements = TSql.Translate(sBatch);
            for (int i = 0; i < statements.Count; i++)
            {
                using var cmd = new NpgsqlCommand(statements[i], pg);
                using var reader = cmd.ExecuteReader();
                long iRows = 0;
                bool bQuery = reader.FieldCount > 0;
                if (bQuery)
                {
                    var types = new Type[reader.FieldCount];
                    w.Byte(0x81);
                    w.UInt16(reader.FieldCount);
                    for (int c = 0; c < reader.FieldCount; c++)
                        w.Column(reader.GetName(c), types[c] = reader.GetFieldType(c));
                    for (; reader.Read(); iRows++)
                    {
                        w.Byte(0xD1);
                        for (int c = 0; c < reader.FieldCount; c++) w.Value(types[c], reader.GetValue(c));
                    }
                }
                reader.Close();
                if (!bQuery) iRows = Math.Max(reader.RecordsAffected, 0);
                w.Done(0xFD, (ushort)(DoneCount | (i < statements.Count - 1 ? DoneMore : 0)), iRows);
            }
            if (statements.Count == 0) w.Done(0xFD, 0, 0);
        }
        catch (Exception ex)
        {
            w.Error(ex.Message);
            w.Done(0xFD, DoneError, 0);
        }
    }

    // Calls the PostgreSQL function of the procedure with the input parameters (named notation)
    // and returns its OUT columns as the output parameters of the same names.
    void ExecuteRpc(byte[] payload, TokenWriter w)
    {
        try
        {
            var r = new BinaryReader(new MemoryStream(payload, HeadersLength(payload), payload.Length - HeadersLength(payload)));
            int iNameLength = r.ReadUInt16();
            // Calls by procedure id, such as the ids SQL Server reserves for sp_executesql and its
            // kin, are refused here. SQL Server runs them.
            if (iNameLength == 0xFFFF) throw new NotSupportedException("procedure ids are not supported");
            string sProc = Encoding.Unicode.GetString(r.ReadBytes(iNameLength * 2));
            r.ReadUInt16();
            var parameters = new List<(string sName, bool bOutput, object oValue)>();
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                string sName = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
                bool bOutput = (r.ReadByte() & 0x01) != 0;
                parameters.Add((sName, bOutput, ReadParameterValue(r)));
            }
            using var cmd = new NpgsqlCommand { Connection = pg };
            var args = new List<string>();
            foreach (var p in parameters.Where(p => !p.bOutput))
            {
                string sArg = p.sName.TrimStart('@');
                args.Add(sArg + " => @" + sArg);
                // Typed as unknown, like a literal, so that PostgreSQL picks the function's own types.
                cmd.Parameters.Add(new NpgsqlParameter(sArg, NpgsqlDbType.Unknown) { Value = p.oValue is DBNull ? p.oValue : Convert.ToString(p.oValue, CultureInfo.InvariantCulture) });
            }
            cmd.CommandText = "select * from " + sProc + "(" + string.Join(", ", args) + ")";
            using var reader = cmd.ExecuteReader();
            reader.Read();
            w.Byte(0x79);
            // The return status is always 0 here, where SQL Server sends the value that the
            // procedure returns.
            w.UInt32(0);
            for (int i = 0; i < parameters.Count; i++)
            {
                if (!parameters[i].bOutput) continue;
                int c = Enumerable.Range(0, reader.FieldCount).FirstOrDefault(c => string.Equals(reader.GetName(c), parameters[i].sName.TrimStart('@'), StringComparison.OrdinalIgnoreCase), -1);
                Type type = c < 0 ? typeof(string) : reader.GetFieldType(c);
                w.Byte(0xAC);
                w.UInt16(i);
                w.BVarChar(parameters[i].sName);
                w.Byte(0x01);
                w.Column(null, type);
                w.Value(type, c < 0 ? DBNull.Value : reader.GetValue(c));
            }
            w.Done(0xFE, 0, 0);
        }
        catch (Exception ex)
        {
            w.Error(ex.Message);
            w.Done(0xFE, DoneError, 0);
        }
    }

    // The value of an RPC parameter: INTN, FLTN, BITN, and the var/char types with a two-byte length.
    static object ReadParameterValue(BinaryReader r)
    {
        byte type = r.ReadByte();
        if (type == 0x26 || type == 0x6D || type == 0x68)
        {
            r.ReadByte();
            byte[] value = r.ReadBytes(r.ReadByte());
            if (value.Length == 0) return DBNull.Value;
            if (type == 0x68) return value[0] != 0;
            if (type == 0x6D) return value.Length == 4 ? BitConverter.ToSingle(value) : BitConverter.ToDouble(value);
            return value.Length switch { 1 => value[0], 2 => BitConverter.ToInt16(value), 4 => BitConverter.ToInt32(value), _ => BitConverter.ToInt64(value) };
        }
        if (type == 0xE7 || type == 0xA7 || type == 0xEF || type == 0xAF)
        {
            r.ReadUInt16();
            r.ReadBytes(5);
            int iLength = r.ReadUInt16();
            if (iLength == 0xFFFF) return DBNull.Value;
            byte[] value = r.ReadBytes(iLength);
            return type == 0xE7 || type == 0xEF ? Encoding.Unicode.GetString(value) : Encoding.Latin1.GetString(value);
        }
        // Parameters of other types, such as datetime, decimal or binary, end the call with an
        // error here, where SQL Server accepts them.
        throw new NotSupportedException("TDS parameter type " + type);
    }
}
