/*
 * Drives the gateway's commands over TCP against a SQLite file of its own for each test, and
 * checks both the answers and what the file holds afterwards. The ServerFixture is shared, so its
 * listener and folder serve every test of the class. A test opens a table, writes rows with ADD,
 * whose last value is the bias, and reads them back with QUERY and GET_REGISTERS or directly
 * through ServerFixture.Rows. GET_REGISTERS and UPDATE_CURRENT work on the rows of the last QUERY,
 * so a query has to come first. Error answers are checked by their code and message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using StADOSvr.ADO;
using StADOSvr.Miscellaneous;
using Xunit;

namespace Studio.ADOServer.Tests
{
  /// <summary>The protocol's commands over TCP, on SQLite files through the SQL Server Compact stand-in.</summary>
  public class ProtocolTests : IClassFixture<ServerFixture>
  {
    /// <summary>
    /// Column i of Columns has type i of Types, and OpenItems makes index 0, Id, the key.
    /// </summary>
    private static readonly string[] Columns = { "Id", "Name", "Price" };
    private static readonly int[] Types = { Constants.TYPE_INTEGER, Constants.TYPE_STRING, Constants.TYPE_REAL };

    private readonly ServerFixture m_server;
    private readonly string m_file;

    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets a fresh file while the fixture,
    /// and so the server, stays the same.
    /// </summary>
    public ProtocolTests(ServerFixture server)
    {
      m_server = server;
      m_file = server.NewFile();
    }

    /// <summary>Opens Items with three rows: pen, ink and pad.</summary>
    private int OpenItems(GatewayClient client)
    {
      // Key index 0 makes Id the primary key, and the trailing 0 of each Add is the bias, not a
      // column value.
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
      // Names in Id order, joined with commas, for example "pen,ink,pad" right after OpenItems.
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

        // Opening again with Price added must add the missing column to the table, keep Id and
        // Name in place, and hand out a larger handle.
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
          // The connection string has no Provider part, so StDB.SplitProvider picks SQLCE. Then
          // comes one column, Id, with type 1, and a key list whose only index, 5, lies past the
          // last column.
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
        // Id is converted because SQLite hands integers back as Int64.
        Assert.Equal(new object[] { 2L, "ink", 2.25 }, new object[] { Convert.ToInt64(rows[1][0]), rows[1][1], rows[1][2] });
      }
    }

    [Fact]
    public void Query_counts_the_rows()
    {
      using (GatewayClient client = new GatewayClient(m_server.Port))
      {
        int handle = OpenItems(client);
        // There are no criteria and no ordering, so the answer's value is the count of all rows,
        // 3.
        Assert.Equal(3, client.Query(handle, new[] { 0, 1, 2 }, new object[0], new object[0]));
      }
    }

    [Fact]
    public void Query_with_a_where_and_an_order_by_filters_and_sorts()
    {
      using (GatewayClient client = new GatewayClient(m_server.Port))
      {
        int handle = OpenItems(client);
        // GREATER on column 2 (Price) with 2.0 keeps ink (2.25) and pad (4.0). The pair (0, false)
        // sorts on Id descending, so pad comes back before ink.
        Assert.Equal(2, client.Query(handle, new[] { 0, 1 }, new object[] { Cmd.GREATER, 2, 2.0 }, new object[] { 0, false }));
        Assert.Equal(new[] { "pad", "ink" }, client.GetRegisters(handle, 0, 10, 2).Select(r => (string)r[1]).ToArray());

        // Without the criteria all three rows come back, still in descending Id order.
        Assert.Equal(3, client.Query(handle, new[] { 0, 1 }, new object[0], new object[] { 0, false }));
        Assert.Equal(new[] { "pad", "ink", "pen" }, client.GetRegisters(handle, 0, 10, 2).Select(r => (string)r[1]).ToArray());
      }
    }

    [Fact]
    public void A_text_too_long_for_the_wire_answers_an_error()
    {
      using (GatewayClient client = new GatewayClient(m_server.Port))
      {
        int handle = OpenItems(client);
        // Writes straight into the file a Name of 40000 'x' characters: hex of a 20000-byte
        // zeroblob, with each '0' replaced.
        Stored("UPDATE Items SET Name = replace(hex(zeroblob(20000)), '0', 'x') WHERE Id = 2");
        client.Query(handle, new[] { 0, 1, 2 }, new object[0], new object[0]);
        // The query itself succeeds, and only GET_REGISTERS, which has to send the text, answers
        // -22.
        Assert.Equal(-22, client.ExpectError(Cmd.GET_REGISTERS, b => { b.AddValue(handle); b.AddValue(0); b.AddValue(10); }).Key);
      }
    }

    [Fact]
    public void GetRegisters_returns_the_rows_as_stored_from_a_position()
    {
      using (GatewayClient client = new GatewayClient(m_server.Port))
      {
        int handle = OpenItems(client);
        client.Query(handle, new[] { 0, 1, 2 }, new object[0], new object[0]);

        // Count 10 asks for more rows than there are, so only the 3 stored come back. Id returns
        // as an int, not the long that SQLite stores, since the object arrays compare element by
        // element.
        List<object[]> rows = client.GetRegisters(handle, 0, 10, 3);
        Assert.Equal(3, rows.Count);
        Assert.Equal(new object[] { 1, "pen", 1.5 }, rows[0]);
        Assert.Equal(new object[] { 3, "pad", 4.0 }, rows[2]);

        // Position 1 with count 1 gives exactly the second row, ink.
        Assert.Equal(new object[] { 2, "ink", 2.25 }, client.GetRegisters(handle, 1, 1, 3).Single());
      }
    }

    [Fact]
    public void Update_changes_the_rows_that_match()
    {
      using (GatewayClient client = new GatewayClient(m_server.Port))
      {
        int handle = OpenItems(client);
        // The frame holds the handle, the column list {1} (Name), one value per listed column,
        // then the criteria triples. Id = 2 matches one row, so the answer is 1.
        StBuffer answer = client.Expect(Cmd.UPDATE, b =>
        {
          b.AddValue(handle);
          GatewayClient.AddInts(b, new[] { 1 });
          b.AddValue("ink2");
          GatewayClient.AddTriples(b, new object[] { Cmd.EQUAL, 0, 2 });
        });
        Assert.Equal(1, answer.GetValue());
        Assert.Equal("pen,ink2,pad", Names());

        client.Expect(Cmd.UPDATE, b =>
        {
          b.AddValue(handle);
          GatewayClient.AddInts(b, new[] { 1 });
          // A null value is stored as SQL NULL and read back directly as DBNull.
          b.AddValue((object)null);
          GatewayClient.AddTriples(b, new object[] { Cmd.EQUAL, 0, 3 });
        });
        Assert.Equal(DBNull.Value, Stored("SELECT Name FROM Items WHERE Id = 3").Single()[0]);
      }
    }

    [Fact]
    public void Update_or_delete_that_touches_no_row_answers_an_error()
    {
      using (GatewayClient client = new GatewayClient(m_server.Port))
      {
        int handle = OpenItems(client);
        // Id = 9 matches no row, so UPDATE answers an error rather than a count of 0, and DELETE
        // below does the same.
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
        // Neither failed command changed the stored rows.
        Assert.Equal("pen,ink,pad", Names());
      }
    }

    [Fact]
    public void UpdateCurrent_changes_the_row_at_the_query_position()
    {
      using (GatewayClient client = new GatewayClient(m_server.Port))
      {
        int handle = OpenItems(client);
        // UPDATE_CURRENT needs the rows of a query, so the query comes first; position 1 is ink.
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
        // The change shows in the query's own rows too, without querying again.
        Assert.Equal("ink2", client.GetRegisters(handle, 1, 1, 3).Single()[1]);
      }
    }

    [Fact]
    public void UpdateCurrent_that_cannot_reconnect_within_the_retry_interval_answers_an_error()
    {
      using (GatewayClient client = new GatewayClient(m_server.Port))
      {
        // Items is opened here without OpenItems so that the config can carry a retryInterval of
        // 10000.
        int handle = client.Open(m_file, "Items", Columns, Types, new[] { 0 }, c => c.retryInterval = 10000);
        client.Add(handle, 1, "pen", 1.5, 0);
        client.Add(handle, 2, "ink", 2.25, 0);
        client.Query(handle, new[] { 0, 1, 2 }, new object[0], new object[0]);
        // A failed add closes the connection.
        client.ExpectError(Cmd.ADD, b => { b.AddValue(handle); GatewayClient.AddArray(b, new object[] { 1, "pen", 1.5, 0 }); });

        // The ADD above repeats key Id 1, so it fails and the connection closes. Within the 10000
        // retry interval this update cannot reopen it and fails.
        KeyValuePair<int, string> error = client.ExpectError(Cmd.UPDATE_CURRENT, b =>
        {
          b.AddValue(handle);
          b.AddValue(1);
          GatewayClient.AddInts(b, new[] { 1 });
          b.AddValue("ink2");
        });
        Assert.Equal("Fail to update register", error.Value);
        // The query rows still hold ink, so the failed update changed nothing.
        Assert.Equal("ink", client.GetRegisters(handle, 1, 1, 3).Single()[1]);
      }
    }

    [Fact]
    public void A_shared_connection_closed_by_a_failed_add_is_opened_again_and_kept_for_its_new_holder()
    {
      using (GatewayClient first = new GatewayClient(m_server.Port))
      using (GatewayClient second = new GatewayClient(m_server.Port))
      {
        int handle = OpenItems(first);
        // The second client opens the same file and table. The first handle's duplicate add of Id
        // 1 below then fails.
        int other = second.Open(m_file, "Items", Columns, Types, new[] { 0 }, c => c.retryInterval = 10000);
        first.ExpectError(Cmd.ADD, b => { b.AddValue(handle); GatewayClient.AddArray(b, new object[] { 1, "pen", 1.5, 0 }); });

        // The second client's add still succeeds after the failed add, so its connection is usable
        // again.
        second.Add(other, 4, "cap", 0.5, 0);
        // The first handle lets go of the connection that was closed, not of the one opened again.
        first.Expect(Cmd.CLOSE, b => b.AddValue(handle));
        second.Add(other, 5, "lid", 0.25, 0);
        // All five rows are stored: the three from OpenItems, then cap and lid.
        Assert.Equal("pen,ink,pad,cap,lid", Names());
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
        // Price > 2.0 matches ink and pad, so the answer counts 2 and only pen stays.
        Assert.Equal(2, answer.GetValue());
        Assert.Equal("pen", Names());
      }
    }

    [Fact]
    public void DeleteEx_removes_rows_by_primary_key()
    {
      using (GatewayClient client = new GatewayClient(m_server.Port))
      {
        // Keys {0, 1} make Id and Name together the primary key, and DELETE_EX matches rows on
        // these columns.
        int handle = client.Open(m_file, "Items", Columns, Types, new[] { 0, 1 }, null);
        client.Add(handle, 1, "pen", 1.5, 0);
        client.Add(handle, 2, "ink", 2.25, 0);
        client.Add(handle, 3, "pad", 4.0, 0);
        StBuffer answer = client.Expect(Cmd.DELETE_EX, b =>
        {
          b.AddValue(handle);
          GatewayClient.AddInts(b, new[] { 0, 1 });
          // After the key columns {0, 1} comes a row count of 2, then each row's key values in
          // order: (1, pen) and (3, pad).
          b.AddValue(2);
          GatewayClient.AddValues(b, new object[] { 1, "pen", 3, "pad" });
        });
        Assert.True((bool)answer.GetValue());
        Assert.Equal("ink", Names());

        // (1, pen) was deleted already, so deleting it again answers an error instead of true.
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
          // Three values per row, then two rows, then the values row by row: (0, new, 0.5) and (2,
          // old, 9.0).
          b.AddValue(3);
          b.AddValue(2);
          GatewayClient.AddValues(b, new object[] { 0, "new", 0.5, 2, "old", 9.0 });
        });

        // The count is 4: the three stored rows plus the row with Id 0. The row with Id 2 is left
        // out because Id 2 is stored. Names() then shows the file never received either row.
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
        // END_QUERY answers its handle. Afterwards GET_REGISTERS finds no rows rather than
        // answering an error.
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
        // CLOSE answers its handle. The QUERY after it is a minimal one, with column list {0} and
        // then four zeros in place of the criteria count, the order count and the two trailing
        // values that GatewayClient.Query writes.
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
        // This is the message StDB.Get throws for a handle no longer in its table.
        Assert.Equal("Invalid database handle: " + handle, error.Value);
      }
    }

    [Fact]
    public void SaveBias_stores_and_returns_the_bias_column()
    {
      using (GatewayClient client = new GatewayClient(m_server.Port))
      {
        // With saveBias, a Bias column follows the declared ones. The add's last value, 7, is
        // stored there and comes back as a fourth value, hence width 4.
        int handle = client.Open(m_file, "Items", Columns, Types, new[] { 0 }, c => c.saveBias = true);
        client.Add(handle, 1, "pen", 1.5, 7);
        Assert.Equal(new object[] { "Id", "Name", "Price", "Bias" }, Stored("PRAGMA table_info(Items)").Select(r => r[1]).ToArray());
        Assert.Equal(7L, Convert.ToInt64(Stored("SELECT Bias FROM Items").Single()[0]));

        client.Query(handle, new[] { 0, 1, 2 }, new object[0], new object[0]);
        Assert.Equal(new object[] { 1, "pen", 1.5, 7 }, client.GetRegisters(handle, 0, 10, 4).Single());
      }
    }

    [Fact]
    public void Config_sends_its_retry_interval_in_seconds_and_reads_it_back_unchanged()
    {
      StDBConfig config = new StDBConfig { retryInterval = 5000 };
      StBuffer buffer = new StBuffer();
      config.ToBuffer(buffer);
      // ToBuffer must leave the config's own value unchanged, and FromBuffer must turn what was
      // written back into 5000.
      Assert.Equal(5000, config.retryInterval);
      StDBConfig read = new StDBConfig();
      read.FromBuffer(buffer);
      Assert.Equal(5000, read.retryInterval);
    }

    [Fact]
    public void Separate_milliseconds_are_compared_and_sorted_with_their_time()
    {
      using (GatewayClient client = new GatewayClient(m_server.Port))
      {
        DateTime t = new DateTime(2026, 12, 13, 10, 20, 30);
        // saveMSec 3 keeps a timestamp's milliseconds apart from the timestamp, as the theory
        // below shows with its extra column.
        int handle = client.Open(m_file, "Log", new[] { "Id", "Start", "End" }, new[] { 1, 5, 5 }, new[] { 0 }, c => c.saveMSec = 3);
        client.Add(handle, 1, t, t.AddMilliseconds(900), 0);
        client.Add(handle, 2, t.AddMilliseconds(456), t.AddMilliseconds(100), 0);
        client.Add(handle, 3, null, t.AddMilliseconds(500), 0);

        // Rows 1 and 2 differ in Start only by 456 ms, so a count of 1 against t + 456 ms shows
        // that the milliseconds take part in the comparison.
        Assert.Equal(1, client.Query(handle, new[] { 0 }, new object[] { 1, 1, t.AddMilliseconds(456) }, new object[0]));
        Assert.Equal(2, client.Query(handle, new[] { 0 }, new object[] { 1, 1, null }, new object[0]));

        // Id > 0 keeps every row. Ascending order on column 2 (End) gives t + 100 ms (Id 2), t +
        // 500 ms (Id 3) and t + 900 ms (Id 1), hence 2, 3, 1.
        client.Query(handle, new[] { 0 }, new object[] { Cmd.GREATER, 0, 0 }, new object[] { 2, true });
        Assert.Equal(new object[] { 2, 3, 1 }, client.GetRegisters(handle, 0, 10, 1).Select(r => r[0]).ToArray());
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
        // Mode 1 drops the 456 ms and mode 2 keeps them in the timestamp. Mode 3 stores whole
        // seconds plus 456 in an extra column, which gives the row 3 fields.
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
        // This VERSION frame is 18 bytes: STX at 0, counter 1 to 4, flags 5, size 6 to 9, six
        // payload bytes 10 to 15, checksum 16 and ETX 17. Each InlineData index points at one of
        // these fields.
        byte[] frame = client.Frame(Cmd.VERSION, b => b.AddValue(1));
        frame[index] = value;
        // SendFrame reads sizes with BitConverter.ToInt32, so on a little-endian machine byte 9 is
        // the size's top byte. The size becomes 0x7F00007F, far over the limit, rather than only
        // 127.
        if (index == 6)
          frame[9] = 0x7F;
        Assert.Equal(code, GatewayClient.Error(client.SendFrame(frame)).Key);
        // After each bad frame the same connection still answers VERSION, so an error answer does
        // not drop the client.
        Assert.Equal(1, client.Expect(Cmd.VERSION, b => b.AddValue(1)).GetValue());
      }
    }
  }
}
