// Stand-in for SQL Server (Express Edition): the TDS side. It listens on loopback, answers PRELOGIN
// (no encryption), checks the LOGIN7 of one SQL login, and runs SQL batches through SqlEngine, which
// carries out exactly the statements ExpressGuard's SqlHost sends. It is not an SQL engine.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn;

/// <summary>An error as SQL Server reports it: number, state, severity and text.</summary>
public sealed class SqlError(int number, byte @class, string message) : Exception(message)
{
    public int Number { get; } = number;
    public byte Class { get; } = @class;
}

/// <summary>One result set: column names with their types ('s' nvarchar, 'i' int, 'l' bigint, 'n' numeric(20,0), 'b' bit, 'd' datetime) and rows.</summary>
public sealed record ResultSet(string[] Names, string Types, List<object?[]> Rows);

/// <summary>What a batch gives back: result sets, or errors (the first one's number is the exception's).</summary>
public sealed record BatchResult(List<ResultSet> Sets, List<SqlError> Errors);

public sealed class SqlServerStandIn : IDisposable
{
    private readonly TcpListener _listener;
    private readonly string _login, _password;
    public SqlEngine Engine { get; }
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public SqlServerStandIn(SqlEngine engine, string login, string password, int port = 0)
    {
        Engine = engine; _login = login; _password = password;
        _listener = new TcpListener(IPAddress.Loopback, port);
    }

    /// <summary>Starts listening; each connection is served on a thread of its own.</summary>
    public void Start()
    {
        _listener.Start();
        new Thread(() =>
        {
            while (true)
            {
                TcpClient client;
                try { client = _listener.AcceptTcpClient(); } catch (Exception) { return; }
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }) { IsBackground = true, Name = "TDS listener" }.Start();
    }

    public void Dispose() => _listener.Stop();

    private void Serve(TcpClient client)
    {
        using (client)
        using (var stream = client.GetStream())
        {
            try
            {
                while (Read(stream) is { } packet)
                {
                    switch (packet.Type)
                    {
                        case 0x12: Send(stream, PreloginAnswer()); break;
                        case 0x10:
                            var ok = Login(packet.Data);
                            Send(stream, ok ? LoginAck() : ErrorDone(new SqlError(18456, 14, $"Login failed for user '{LoginName(packet.Data)}'.")));
                            if (!ok) return;
                            break;
                        case 0x01: Send(stream, Batch(packet.Data)); break;
                        case 0x06: Send(stream, Done(0x0020, 0)); break;
                        // Any other packet type, such as an RPC request, gets error 102 here. SQL
                        // Server runs RPC requests.
                        default: Send(stream, ErrorDone(new SqlError(102, 15, "This server only takes SQL batches."))); break;
                    }
                }
            }
            catch (IOException) { }
            catch (SocketException) { }
        }
    }

    private sealed record Packet(byte Type, byte[] Data);

    private static Packet? Read(Stream s)
    {
        var data = new MemoryStream();
        byte type = 0;
        var header = new byte[8];
        while (true)
        {
            if (!ReadAll(s, header)) return null;
            type = header[0];
            var body = new byte[((header[2] << 8) | header[3]) - 8];
            if (!ReadAll(s, body)) return null;
            data.Write(body, 0, body.Length);
            if ((header[1] & 0x01) != 0) return new Packet(type, data.ToArray());
        }
    }

    private static bool ReadAll(Stream s, byte[] buffer)
    {
        for (int got = 0, n; got < buffer.Length; got += n)
            if ((n = s.Read(buffer, got, buffer.Length - got)) == 0) return false;
        return true;
    }

    private static void Send(Stream s, byte[] payload)
    {
        const int size = 4096 - 8;
        byte id = 1;
        for (int at = 0; at < payload.Length || at == 0; at += size)
        {
            int n = Math.Min(size, payload.Length - at);
            bool last = at + n >= payload.Length;
            var header = new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0x33, id++, 0 };
            s.Write(header, 0, 8);
            s.Write(payload, at, n);
            if (last) break;
        }
        s.Flush();
    }

    private static byte[] PreloginAnswer()
    {
        // VERSION, ENCRYPTION (2 = not supported), INSTOPT, THREADID, MARS; then the data.
        byte[][] values = [[16, 0, 0x03, 0xE8, 0, 0], [2], [0], [], [0]];
        var ms = new MemoryStream();
        int offset = values.Length * 5 + 1;
        for (int i = 0; i < values.Length; i++)
        {
            ms.Write([(byte)i, (byte)(offset >> 8), (byte)offset, 0, (byte)values[i].Length], 0, 5);
            offset += values[i].Length;
        }
        ms.WriteByte(0xFF);
        foreach (var v in values) ms.Write(v, 0, v.Length);
        return ms.ToArray();
    }

    private static string Field(byte[] d, int at)
    {
        int offset = BitConverter.ToUInt16(d, at), chars = BitConverter.ToUInt16(d, at + 2);
        return Encoding.Unicode.GetString(d, offset, chars * 2);
    }

    private static string LoginName(byte[] login7) => Field(login7, 40);

    /// <summary>
    /// Only one login name and password are accepted, and the database named in LOGIN7 is not
    /// looked at. SQL Server checks its own logins and opens the database the client names.
    /// </summary>
    private bool Login(byte[] d)
    {
        int offset = BitConverter.ToUInt16(d, 44), chars = BitConverter.ToUInt16(d, 46);
        var pw = new byte[chars * 2];
        // The client swaps each byte's nibbles and XORs it with 0xA5; this undoes it.
        for (int i = 0; i < pw.Length; i++) { int b = d[offset + i] ^ 0xA5; pw[i] = (byte)((b << 4 | b >> 4) & 0xFF); }
        return LoginName(d).Equals(_login, StringComparison.OrdinalIgnoreCase) && Encoding.Unicode.GetString(pw) == _password;
    }

    private static byte[] LoginAck()
    {
        var w = new TokenWriter();
        w.EnvChange(1, "master", "master");
        w.EnvChangeCollation();
        // The packet size stays 4096 here, whatever size LOGIN7 asks for, and Send always cuts
        // packets at that size.
        w.EnvChange(4, "4096", "4096");
        var prog = Encoding.Unicode.GetBytes("Microsoft SQL Server");
        w.Byte(0xAD); w.UShort((ushort)(1 + 4 + 1 + prog.Length + 4));
        // The LOGINACK always names the same TDS and server version, whatever the client's LOGIN7
        // asked for. SQL Server answers with the TDS version it agrees to.
        w.Byte(1); w.Bytes([0x74, 0, 0, 4]); w.Byte((byte)(prog.Length / 2)); w.Bytes(prog); w.Bytes([16, 0, 0x03, 0xE8]);
        w.Done(0, 0);
        return w.ToArray();
    }

    private static byte[] ErrorDone(SqlError e)
    {
        var w = new TokenWriter();
        w.Error(e);
        w.Done(0x0002, 0);
        return w.ToArray();
    }

    private static byte[] Done(ushort status, long rows) { var w = new TokenWriter(); w.Done(status, rows); return w.ToArray(); }

    private byte[] Batch(byte[] d)
    {
        // TDS 7.2 and later put ALL_HEADERS first; its first four bytes are its own length.
        int skip = d.Length >= 4 ? BitConverter.ToInt32(d, 0) : 0;
        if (skip < 0 || skip > d.Length) skip = 0;
        var result = Engine.Execute(Encoding.Unicode.GetString(d, skip, d.Length - skip));
        var w = new TokenWriter();
        foreach (var set in result.Sets) w.Rows(set);
        foreach (var e in result.Errors) w.Error(e);
        if (result.Sets.Count == 0 || result.Errors.Count > 0) w.Done((ushort)(result.Errors.Count > 0 ? 0x0002 : 0), 0);
        return w.ToArray();
    }
}

/// <summary>Writes TDS tokens in the byte order the protocol asks for.</summary>
internal sealed class TokenWriter
{
    private readonly MemoryStream _ms = new();
    public byte[] ToArray() => _ms.ToArray();
    public void Byte(byte b) => _ms.WriteByte(b);
    public void Bytes(byte[] b) => _ms.Write(b, 0, b.Length);
    public void UShort(ushort v) => Bytes(BitConverter.GetBytes(v));
    public void Int(int v) => Bytes(BitConverter.GetBytes(v));
    public void Long(long v) => Bytes(BitConverter.GetBytes(v));
    private static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34];

    public void BVarChar(string s) { Byte((byte)s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }

    public void EnvChange(byte type, string now, string was)
    {
        Byte(0xE3); UShort((ushort)(1 + 1 + now.Length * 2 + 1 + was.Length * 2));
        Byte(type); BVarChar(now); BVarChar(was);
    }

    public void EnvChangeCollation() { Byte(0xE3); UShort(1 + 1 + 5 + 1); Byte(7); Byte(5); Bytes(Collation); Byte(0); }

    public void Error(SqlError e)
    {
        var text = Encoding.Unicode.GetBytes(e.Message);
        const string server = "EGSQL";
        Byte(0xAA); UShort((ushort)(4 + 1 + 1 + 2 + text.Length + 1 + server.Length * 2 + 1 + 4));
        Int(e.Number); Byte(1); Byte(e.Class); UShort((ushort)e.Message.Length); Bytes(text); BVarChar(server); Byte(0); Int(1);
    }

    public void Done(ushort status, long rows) { Byte(0xFD); UShort(status); UShort(0xC1); Long(rows); }

    public void Rows(ResultSet set)
    {
        Byte(0x81); UShort((ushort)set.Names.Length);
        for (int i = 0; i < set.Names.Length; i++)
        {
            Int(0); UShort(0x0001); // user type; flags: nullable
            switch (set.Types[i])
            {
                case 's': Byte(0xE7); UShort(8000); Bytes(Collation); break;
                case 'i': Byte(0x26); Byte(4); break;
                case 'l': Byte(0x26); Byte(8); break;
                case 'b': Byte(0x68); Byte(1); break;
                case 'n': Byte(0x6C); Byte(13); Byte(20); Byte(0); break;   // numeric(20,0): 13 bytes
                default: Byte(0x6F); Byte(8); break;
            }
            BVarChar(set.Names[i]);
        }
        foreach (var row in set.Rows)
        {
            Byte(0xD1);
            for (int i = 0; i < row.Length; i++)
            {
                var v = row[i];
                switch (set.Types[i])
                {
                    case 's':
                        if (v is null) { UShort(0xFFFF); break; }
                        var b = Encoding.Unicode.GetBytes((string)v); UShort((ushort)b.Length); Bytes(b); break;
                    case 'i': if (v is null) Byte(0); else { Byte(4); Int(Convert.ToInt32(v)); } break;
                    case 'l': if (v is null) Byte(0); else { Byte(8); Long(Convert.ToInt64(v)); } break;
                    case 'b': if (v is null) Byte(0); else { Byte(1); Byte((bool)v ? (byte)1 : (byte)0); } break;
                    case 'n': if (v is null) Byte(0); else { Byte(13); Byte(1); Long(Convert.ToInt64(v)); Int(0); } break;   // sign 1 (positive), 12 bytes
                    default:
                        if (v is null) { Byte(0); break; }
                        var t = (DateTime)v;
                        Byte(8); Int((t.Date - new DateTime(1900, 1, 1)).Days); Int((int)Math.Round(t.TimeOfDay.TotalMilliseconds * 0.3));
                        break;
                }
            }
        }
        Done(0x0010, set.Rows.Count);
    }
}
