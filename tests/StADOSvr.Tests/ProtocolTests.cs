using System;
using System.Collections.Generic;
using System.Linq;
using StADOSvr.Miscellaneous;
using Xunit;

namespace Studio.ADOServer.Tests
{
  /// <summary>The protocol's commands over TCP, on SQLite files through the SQL Server Compact stand-in.</summary>
  public class ProtocolTests : IClassFixture<ServerFixture>
  {
    private static readonly string[] Columns = { "Id", "Name", "Price" };
    private static readonly int[] Types = { Constants.TYPE_INTEGER, Constants.TYPE_STRING, Constants.TYPE_REAL };

    private readonly ServerFixture m_server;
    private readonly string m_file;

    public ProtocolTests(ServerFixture server)
    {
      m_server = server;
      m_file = server.NewFile();
    }

    /// <summary>Opens Items with three rows: pen, ink and pad.</summary>
    private int OpenItems(GatewayClient client)
    {
      int handle = client.Open(m_file, "Items", Columns, Types, new[] { 0 }, null);
      client.Add(handle, 1, "pen", 1.5, 0);
      client.Add(handle, 2, "ink", 2.25, 0);
      client.Add(handle, 3, "pad", 4.0, 0);
      return handle;
    }

    private List<object[]> Stored(string sql)
    {
      return ServerFixture.Rows(m_file, sql);
    }

    private string Names()
    {
      return string.Join(",", Stored("SELECT Name FROM Items ORDER BY Id").Select(r => (string)r[0]));
    }

    [Fact]
    public void Open_creates_the_table_with_its_key_and_adds_missing_columns()
    {
      using (GatewayClient client = new GatewayClient(m_server.Port))
      {
        int first = client.Open(m_file, "Items", new[] { "Id", "Name" }, new[] { 1, 3 }, new[] { 0 }, null);
        Assert.True(first > 0);
        Assert.Equal(new object[] { "Id", "Name" }, Stored("PRAGMA table_info(Items)").Select(r => r[1]).ToArray());
        Assert.Equal(1L, Convert.ToInt64(Stored("PRAGMA table_info(Items)")[0][5]));

        int second = client.Open(m_file, "Items", Columns, Types, new[] { 0 }, null);
        Assert.True(second > first);
        Assert.Equal(new object[] { "Id", "Name", "Price" }, Stored("PRAGMA table_info(Items)").Select(r => r[1]).ToArray());
      }
    }

    [Fact]
    public void Open_without_a_usable_key_answers_an_error()
    {
      using (GatewayClient client = new GatewayClient(m_server.Port))
      {
        KeyValuePair<int, string> error = client.ExpectError(Cmd.OPEN, b =>
        {
          new StADOSvr.ADO.StDBConfig { connection = "Data Source=" + m_file, table = "Items" }.ToBuffer(b);
          b.AddValue(1);
          b.AddValue("Id");
          b.AddValue(1);
          GatewayClient.AddInts(b, new[] { 5 });
        });
        Assert.Equal(-22, error.Key);
        Assert.StartsWith("Fail to open database", error.Value);
      }
    }

    [Fact]
    public void Add_stores_the_rows_without_the_bias()
    {
      using (GatewayClient client = new GatewayClient(m_server.Port))
      {
        OpenItems(client);
        List<object[]> rows = Stored("SELECT Id, Name, Price FROM Items ORDER BY Id");
        Assert.Equal(3, rows.Count);
        Assert.Equal(new object[] { 2L, "ink", 2.25 }, new object[] { Convert.ToInt64(rows[1][0]), rows[1][1], rows[1][2] });
      }
    }

    [Fact]
    public void Query_counts_the_rows()
    {
      using (GatewayClient client = new GatewayClient(m_server.Port))
      {
        int handle = OpenItems(client);
        Assert.Equal(3, client.Query(handle, new[] { 0, 1, 2 }, new object[0], new object[0]));
      }
    }

    [Fact]
    public void Query_with_a_where_and_an_order_by_filters_and_sorts()
    {
      using (GatewayClient client = new GatewayClient(m_server.Port))
      {
        int handle = OpenItems(client);
        Assert.Equal(2, client.Query(handle, new[] { 0, 1 }, new object[] { Cmd.GREATER, 2, 2.0 }, new object[] { 0, false }));
        Assert.Equal(new[] { "pad", "ink" }, client.GetRegisters(handle, 0, 10, 2).Select(r => (string)r[1]).ToArray());
      }
    }

    [Fact]
    public void GetRegisters_returns_the_rows_as_stored_from_a_position()
    {
      using (GatewayClient client = new GatewayClient(m_server.Port))
      {
        int handle = OpenItems(client);
        client.Query(handle, new[] { 0, 1, 2 }, new object[0], new object[0]);

        List<object[]> rows = client.GetRegisters(handle, 0, 10, 3);
        Assert.Equal(3, rows.Count);
        Assert.Equal(new object[] { 1, "pen", 1.5 }, rows[0]);
        Assert.Equal(new object[] { 3, "pad", 4.0 }, rows[2]);

        Assert.Equal(new object[] { 2, "ink", 2.25 }, client.GetRegisters(handle, 1, 1, 3).Single());
      }
    }

    [Fact]
    public void Update_changes_the_rows_that_match()
    {
      using (GatewayClient client = new GatewayClient(m_server.Port))
      {
        int handle = OpenItems(client);
        StBuffer answer = client.Expect(Cmd.UPDATE, b =>
        {
          b.AddValue(handle);
          GatewayClient.AddInts(b, new[] { 1 });
          b.AddValue("ink2");
          GatewayClient.AddTriples(b, new object[] { Cmd.EQUAL, 0, 2 });
        });
        Assert.Equal(1, answer.GetValue());
        Assert.Equal("pen,ink2,pad", Names());
      }
    }

    [Fact]
    public void Update_or_delete_that_touches_no_row_answers_an_error()
    {
      using (GatewayClient client = new GatewayClient(m_server.Port))
      {
        int handle = OpenItems(client);
        KeyValuePair<int, string> update = client.ExpectError(Cmd.UPDATE, b =>
        {
          b.AddValue(handle);
          GatewayClient.AddInts(b, new[] { 1 });
          b.AddValue("none");
          GatewayClient.AddTriples(b, new object[] { Cmd.EQUAL, 0, 9 });
        });
        Assert.Equal(-22, update.Key);
        Assert.Equal("The update command did not update any register in the database", update.Value);

        KeyValuePair<int, string> delete = client.ExpectError(Cmd.DELETE, b =>
        {
          b.AddValue(handle);
          GatewayClient.AddTriples(b, new object[] { Cmd.EQUAL, 0, 9 });
        });
        Assert.Equal("No register has been deleted.", delete.Value);
        Assert.Equal("pen,ink,pad", Names());
      }
    }

    [Fact]
    public void UpdateCurrent_changes_the_row_at_the_query_position()
    {
      using (GatewayClient client = new GatewayClient(m_server.Port))
      {
        int handle = OpenItems(client);
        client.Query(handle, new[] { 0, 1, 2 }, new object[0], new object[0]);
        StBuffer answer = client.Expect(Cmd.UPDATE_CURRENT, b =>
        {
          b.AddValue(handle);
          b.AddValue(1);
          GatewayClient.AddInts(b, new[] { 1 });
          b.AddValue("ink2");
        });
        Assert.True((bool)answer.GetValue());
        Assert.Equal("pen,ink2,pad", Names());
        Assert.Equal("ink2", client.GetRegisters(handle, 1, 1, 3).Single()[1]);
      }
    }

    [Fact]
    public void Delete_removes_the_rows_that_match()
    {
      using (GatewayClient client = new GatewayClient(m_server.Port))
      {
        int handle = OpenItems(client);
        StBuffer answer = client.Expect(Cmd.DELETE, b =>
        {
          b.AddValue(handle);
          GatewayClient.AddTriples(b, new object[] { Cmd.GREATER, 2, 2.0 });
        });
        Assert.Equal(2, answer.GetValue());
        Assert.Equal("pen", Names());
      }
    }

    [Fact]
    public void DeleteEx_removes_rows_by_primary_key()
    {
      using (GatewayClient client = new GatewayClient(m_server.Port))
      {
        int handle = client.Open(m_file, "Items", Columns, Types, new[] { 0, 1 }, null);
        client.Add(handle, 1, "pen", 1.5, 0);
        client.Add(handle, 2, "ink", 2.25, 0);
        client.Add(handle, 3, "pad", 4.0, 0);
        StBuffer answer = client.Expect(Cmd.DELETE_EX, b =>
        {
          b.AddValue(handle);
          GatewayClient.AddInts(b, new[] { 0, 1 });
          b.AddValue(2);
          GatewayClient.AddValues(b, new object[] { 1, "pen", 3, "pad" });
        });
        Assert.True((bool)answer.GetValue());
        Assert.Equal("ink", Names());

        KeyValuePair<int, string> error = client.ExpectError(Cmd.DELETE_EX, b =>
        {
          b.AddValue(handle);
          GatewayClient.AddInts(b, new[] { 0, 1 });
          b.AddValue(1);
          GatewayClient.AddValues(b, new object[] { 1, "pen" });
        });
        Assert.Equal("Fail to delete register", error.Value);
      }
    }

    [Fact]
    public void AddSecQueryData_rows_join_the_next_query_unless_their_key_is_stored()
    {
      using (GatewayClient client = new GatewayClient(m_server.Port))
      {
        int handle = OpenItems(client);
        client.Expect(Cmd.ADD_SEC_QUERY_DATA, b =>
        {
          b.AddValue(handle);
          b.AddValue(3);
          b.AddValue(2);
          GatewayClient.AddValues(b, new object[] { 0, "new", 0.5, 2, "old", 9.0 });
        });

        Assert.Equal(4, client.Query(handle, new[] { 0, 1, 2 }, new object[0], new object[0]));
        Assert.Equal(new[] { "new", "pen", "ink", "pad" }, client.GetRegisters(handle, 0, 10, 3).Select(r => (string)r[1]).ToArray());
        Assert.Equal("pen,ink,pad", Names());
      }
    }

    [Fact]
    public void EndQuery_drops_the_query_rows()
    {
      using (GatewayClient client = new GatewayClient(m_server.Port))
      {
        int handle = OpenItems(client);
        client.Query(handle, new[] { 0, 1, 2 }, new object[0], new object[0]);
        Assert.Equal(handle, client.Expect(Cmd.END_QUERY, b => b.AddValue(handle)).GetValue());
        Assert.Empty(client.GetRegisters(handle, 0, 10, 3));
      }
    }

    [Fact]
    public void Close_frees_the_handle()
    {
      using (GatewayClient client = new GatewayClient(m_server.Port))
      {
        int handle = OpenItems(client);
        Assert.Equal(handle, client.Expect(Cmd.CLOSE, b => b.AddValue(handle)).GetValue());
        KeyValuePair<int, string> error = client.ExpectError(Cmd.QUERY, b =>
        {
          b.AddValue(handle);
          GatewayClient.AddInts(b, new[] { 0 });
          b.AddValue(0);
          b.AddValue(0);
          b.AddValue(0);
          b.AddValue(0);
        });
        Assert.Equal("Invalid database handle: " + handle, error.Value);
      }
    }

    [Fact]
    public void SaveBias_stores_and_returns_the_bias_column()
    {
      using (GatewayClient client = new GatewayClient(m_server.Port))
      {
        int handle = client.Open(m_file, "Items", Columns, Types, new[] { 0 }, c => c.saveBias = true);
        client.Add(handle, 1, "pen", 1.5, 7);
        Assert.Equal(new object[] { "Id", "Name", "Price", "Bias" }, Stored("PRAGMA table_info(Items)").Select(r => r[1]).ToArray());
        Assert.Equal(7L, Convert.ToInt64(Stored("SELECT Bias FROM Items").Single()[0]));

        client.Query(handle, new[] { 0, 1, 2 }, new object[0], new object[0]);
        Assert.Equal(new object[] { 1, "pen", 1.5, 7 }, client.GetRegisters(handle, 0, 10, 4).Single());
      }
    }

    [Theory]
    [InlineData(1, "10:20:30", null)]
    [InlineData(2, "10:20:30.456", null)]
    [InlineData(3, "10:20:30", 456L)]
    public void Millisecond_modes_decide_how_a_timestamp_is_stored(int saveMSec, string time, long? ms)
    {
      using (GatewayClient client = new GatewayClient(m_server.Port))
      {
        int handle = client.Open(m_file, "Log", new[] { "Id", "At" }, new[] { 1, 5 }, new[] { 0 }, c => c.saveMSec = saveMSec);
        client.Add(handle, 1, new DateTime(2026, 12, 13, 10, 20, 30, 456), 0);

        List<object[]> rows = Stored("SELECT * FROM Log");
        Assert.Equal(ms.HasValue ? 3 : 2, rows[0].Length);
        Assert.Equal(DateTime.Parse("2026-12-13 " + time), Convert.ToDateTime(rows[0][1]));
        if (ms.HasValue)
          Assert.Equal(ms, Convert.ToInt64(rows[0][2]));
      }
    }

    [Theory]
    [InlineData(0, 0x7F, -1)]   // STX
    [InlineData(5, 1, -8)]      // flags
    [InlineData(6, 0x7F, -3)]   // size over the limit
    [InlineData(16, 0x55, -4)]  // checksum
    [InlineData(17, 0x7F, -5)]  // ETX
    public void A_bad_frame_answers_an_error(int index, byte value, int code)
    {
      using (GatewayClient client = new GatewayClient(m_server.Port))
      {
        byte[] frame = client.Frame(Cmd.VERSION, b => b.AddValue(1));
        frame[index] = value;
        if (index == 6)
          frame[9] = 0x7F;
        Assert.Equal(code, GatewayClient.Error(client.SendFrame(frame)).Key);
        Assert.Equal(1, client.Expect(Cmd.VERSION, b => b.AddValue(1)).GetValue());
      }
    }
  }
}
