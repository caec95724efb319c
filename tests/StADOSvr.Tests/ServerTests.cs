/*
 * Tests the server listener against a server shared through a fixture. A GatewayClient talks to
 * that server, and the test then finds its own entry in StTcpServer.GetList by matching the
 * entry's remote end point to the client's local end point. It then checks the entry's status,
 * database handle and type. The secure-channel test starts a second listener on its own free port,
 * with the mutual-TLS setting on and tracing to a temporary file. It expects that thread to end
 * and the trace to hold the refusal. The static settings changed there are reset in finally, so
 * later tests see them off.
 */
using System.IO;
using System.Linq;
using System.Threading;
using Studio.ADOServer;
using Studio.ADOServer.Miscellaneous;
using Xunit;

namespace Studio.ADOServer.Tests
{
  /// <summary>The listener: clients, their list and the secure channel setting.</summary>
  public class ServerTests : IClassFixture<ServerFixture>
  {
    private readonly ServerFixture m_server;

    public ServerTests(ServerFixture server)
    {
      m_server = server;
    }

    [Fact]
    public void A_client_connects_without_authentication_and_gets_the_version()
    {
      using (GatewayClient client = new GatewayClient(m_server.Port))
      {
        StADOSvr.Miscellaneous.StBuffer answer = client.Expect(Cmd.VERSION, b => b.AddValue(3));
        Assert.Equal(1, answer.GetValue());
        // The server's view of the client's remote end point is the client's local one, so this
        // picks out exactly this connection. Single throws if no entry or several entries match.
        InfoTcpClient info = StTcpServer.GetList().Single(i => i.RemoteEndPoint == client.LocalEndPoint);
        Assert.Equal(StProtocolStatus.HasVersion, info.Status);
        Assert.Equal("Unidentified", info.guestID.ToString());
      }
    }

    [Fact]
    public void After_close_the_client_is_listed_as_closed_with_no_database()
    {
      using (GatewayClient client = new GatewayClient(m_server.Port))
      {
        int handle = client.Open(m_server.NewFile(), "Items", new[] { "Id" }, new[] { 1 }, new[] { 0 }, null);
        InfoTcpClient info = StTcpServer.GetList().Single(i => i.RemoteEndPoint == client.LocalEndPoint);
        Assert.Equal(handle, info.DBConnection);
        Assert.Equal(StProtocolStatus.Open, info.Status);

        // Expect is used only to wait for the CLOSE answer, so the list is read again after the
        // server has handled it.
        client.Expect(Cmd.CLOSE, b => b.AddValue(handle));
        info = StTcpServer.GetList().Single(i => i.RemoteEndPoint == client.LocalEndPoint);
        Assert.Equal(StConnectionType.StudioADO, info.Type);
        Assert.Equal(StProtocolStatus.Closed, info.Status);
        // After CLOSE the connection stays listed, but its database handle is reset to -1.
        Assert.Equal(-1, info.DBConnection);
      }
    }

    [Fact]
    public void With_a_secure_channel_the_connection_is_refused_and_logged()
    {
      int port = ServerFixture.FreePort();
      string trace = Path.GetTempFileName();
      // These are static fields read by ThreadProc, so they must be set before the listener thread
      // starts.
      StTcpServer.port = port;
      StTcpServer.enableMtls = true;
      Logger.Enabled = true;
      StTracer.SetFileName(trace);
      StTracer.Enabled = true;
      try
      {
        Thread listener = new Thread(new ThreadStart(StTcpServer.ThreadProc));
        listener.Start();
        ServerFixture.WaitForPort(port);
        // Join returns false if the listener is still running after ten seconds, which fails the
        // test.
        Assert.True(listener.Join(10000));
        Assert.Contains("Authentication type not supported.", File.ReadAllText(trace));
      }
      finally
      {
        StTcpServer.enableMtls = false;
        StTracer.Enabled = false;
        Logger.Enabled = false;
        File.Delete(trace);
      }
    }
  }
}
