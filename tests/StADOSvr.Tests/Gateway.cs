using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Mono.Data.Sqlite;
using StADOSvr.ADO;
using StADOSvr.Miscellaneous;
using Studio.ADOServer;
using Xunit;

// The server's state is static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Studio.ADOServer.Tests
{
  /// <summary>Command bytes and wire values of the protocol.</summary>
  internal static class Cmd
  {
    public const byte ERROR = 0x00, VERSION = 0x01, OPEN = 0x10, CLOSE = 0x11, QUERY = 0x20, END_QUERY = 0x21,
      GET_REGISTERS = 0x30, ADD = 0x40, UPDATE = 0x45, UPDATE_CURRENT = 0x46, DELETE = 0x50, DELETE_EX = 0x51,
      ADD_SEC_QUERY_DATA = 0x80, CLOSE_SERVER = 0x1F;
    public const int EQUAL = 0, GREATER = 6, AND = 12;
  }

  /// <summary>A client of the gateway: frames built and read with StBuffer.</summary>
  internal sealed class GatewayClient : IDisposable
  {
    private readonly TcpClient m_tcp;
    private readonly NetworkStream m_stream;
    private int m_counter;

    public GatewayClient(int port)
    {
      m_tcp = new TcpClient("127.0.0.1", port);
      m_stream = m_tcp.GetStream();
      m_stream.ReadTimeout = 20000;
    }

    public string LocalEndPoint { get { return m_tcp.Client.LocalEndPoint.ToString(); } }

    /// <summary>STX, counter, flags, size, the payload, its checksum and ETX.</summary>
    public byte[] Frame(byte cmd, Action<StBuffer> data)
    {
      StBuffer payload = new StBuffer();
      payload.Add(cmd);
      if (data != null)
        data(payload);
      StBuffer frame = new StBuffer();
      frame.Add((byte)0x02);
      frame.Add(++m_counter);
      frame.Add((byte)0);
      frame.Add(payload.Length);
      frame.Add(payload.Data, payload.Length);
      byte checksum = 0;
      for (int i = 0; i < payload.Length; i++)
        checksum += payload.Data[i];
      frame.Add(checksum);
      frame.Add((byte)0x03);
      byte[] bytes = new byte[frame.Length];
      Array.Copy(frame.Data, bytes, bytes.Length);
      return bytes;
    }

    /// <summary>Sends a frame; the answer is read from its command byte on.</summary>
    public StBuffer SendFrame(byte[] frame)
    {
      m_stream.Write(frame, 0, frame.Length);
      byte[] header = Read(10);
      byte[] rest = Read(BitConverter.ToInt32(header, 6) + 2);
      StBuffer answer = new StBuffer();
      answer.Add(header, header.Length);
      answer.Add(rest, rest.Length);
      answer.SetPos(10);
      return answer;
    }

    public StBuffer Send(byte cmd, Action<StBuffer> data)
    {
      return SendFrame(Frame(cmd, data));
    }

    /// <summary>Sends a command and checks that the answer is that command, not CMD_ERROR.</summary>
    public StBuffer Expect(byte cmd, Action<StBuffer> data)
    {
      StBuffer answer = Send(cmd, data);
      byte got = answer.GetByte();
      if (got != cmd)
        throw new Exception("Answer " + got + ": " + answer.GetValue() + " " + answer.GetValue());
      return answer;
    }

    /// <summary>Sends a command and returns the error code and message of its CMD_ERROR answer.</summary>
    public KeyValuePair<int, string> ExpectError(byte cmd, Action<StBuffer> data)
    {
      return Error(Send(cmd, data));
    }

    public static KeyValuePair<int, string> Error(StBuffer answer)
    {
      Assert.Equal(Cmd.ERROR, answer.GetByte());
      return new KeyValuePair<int, string>((int)answer.GetValue(), (string)answer.GetValue());
    }

    /// <summary>OPEN of a table in a SQLite file; returns the handle.</summary>
    public int Open(string file, string table, string[] columns, int[] types, int[] keys, Action<StDBConfig> setup)
    {
      StDBConfig config = new StDBConfig();
      config.connection = "Provider=SQLCE;Data Source=" + file;
      config.table = table;
      config.autoCreate = true;
      if (setup != null)
        setup(config);
      StBuffer answer = Expect(Cmd.OPEN, b =>
      {
        config.ToBuffer(b);
        b.AddValue(columns.Length);
        foreach (string column in columns) b.AddValue(column);
        foreach (int type in types) b.AddValue(type);
        b.AddValue(keys.Length);
        foreach (int key in keys) b.AddValue(key);
      });
      int handle = (int)answer.GetValue();
      Assert.True((bool)answer.GetValue());
      return handle;
    }

    /// <summary>ADD of one row; the last value is the bias.</summary>
    public void Add(int handle, params object[] values)
    {
      StBuffer answer = Expect(Cmd.ADD, b => { b.AddValue(handle); AddArray(b, values); });
      Assert.True((bool)answer.GetValue());
    }

    /// <summary>QUERY of the columns, with (criteria, column, value) triples and (column, ascending) pairs.</summary>
    public int Query(int handle, int[] fields, object[] where, object[] orderBy)
    {
      StBuffer answer = Expect(Cmd.QUERY, b =>
      {
        b.AddValue(handle);
        AddInts(b, fields);
        AddTriples(b, where);
        b.AddValue(orderBy.Length / 2);
        AddValues(b, orderBy);
        b.AddValue(0);
        b.AddValue(0);
      });
      return (int)answer.GetValue();
    }

    /// <summary>GET_REGISTERS from a 0-based row; rows of the given width.</summary>
    public List<object[]> GetRegisters(int handle, int pos, int count, int width)
    {
      StBuffer answer = Expect(Cmd.GET_REGISTERS, b => { b.AddValue(handle); b.AddValue(pos); b.AddValue(count); });
      int rows = (int)answer.GetValue();
      List<object[]> result = new List<object[]>();
      for (int i = 0; i < rows; i++)
        result.Add(answer.GetArray(width));
      return result;
    }

    public static void AddInts(StBuffer b, int[] values)
    {
      b.AddValue(values.Length);
      foreach (int value in values) b.AddValue(value);
    }

    public static void AddArray(StBuffer b, object[] values)
    {
      b.AddValue(values.Length);
      AddValues(b, values);
    }

    /// <summary>Each value with its own tag, as a client writes it.</summary>
    public static void AddValues(StBuffer b, object[] values)
    {
      foreach (object value in values)
      {
        if (value is bool) b.AddValue((bool)value);
        else if (value is DateTime) b.AddValue((DateTime)value);
        else b.AddValue(value);
      }
    }

    /// <summary>The count of triples, then each criteria, column and value.</summary>
    public static void AddTriples(StBuffer b, object[] where)
    {
      b.AddValue(where.Length / 3);
      AddValues(b, where);
    }

    private byte[] Read(int count)
    {
      byte[] data = new byte[count];
      for (int got = 0; got < count; )
      {
        int n = m_stream.Read(data, got, count - got);
        if (n == 0)
          throw new IOException("Connection closed");
        got += n;
      }
      return data;
    }

    public void Dispose()
    {
      m_tcp.Close();
    }
  }

  /// <summary>The listener, started as MainFrm_Load starts it, and a folder for SQLite files.</summary>
  public sealed class ServerFixture : IDisposable
  {
    public readonly int Port = FreePort();
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "StADOSvr.Tests." + Guid.NewGuid().ToString("N"));

    public ServerFixture()
    {
      Directory.CreateDirectory(Folder);
      StTcpServer.end = false;
      StTcpServer.port = Port;
      new Thread(new ThreadStart(StTcpServer.ThreadProc)) { IsBackground = true }.Start();
      StDB.SetTracer(new Logger());
      WaitForPort(Port);
    }

    public string NewFile()
    {
      return Path.Combine(Folder, Guid.NewGuid().ToString("N") + ".db");
    }

    public static int FreePort()
    {
      TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
      listener.Start();
      int port = ((IPEndPoint)listener.LocalEndpoint).Port;
      listener.Stop();
      return port;
    }

    public static void WaitForPort(int port)
    {
      for (int i = 0; ; i++)
      {
        try
        {
          new TcpClient("127.0.0.1", port).Close();
          return;
        }
        catch (SocketException)
        {
          if (i > 200) throw;
          Thread.Sleep(50);
        }
      }
    }

    /// <summary>Rows of a query on a SQLite file, read directly.</summary>
    public static List<object[]> Rows(string file, string sql)
    {
      List<object[]> rows = new List<object[]>();
      using (SqliteConnection connection = new SqliteConnection("Data Source=" + file))
      {
        connection.Open();
        using (SqliteCommand cmd = new SqliteCommand(sql, connection))
        using (SqliteDataReader reader = cmd.ExecuteReader())
          while (reader.Read())
          {
            object[] row = new object[reader.FieldCount];
            reader.GetValues(row);
            rows.Add(row);
          }
      }
      return rows;
    }

    public void Dispose()
    {
      StTcpServer.end = true;
      try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
  }
}
