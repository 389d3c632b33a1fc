/*
 * Exercises the pipe streams in pairs within one process, each test under its own pipe name. Most
 * tests open a server and a client, call WaitForConnection and check what crosses the pipe. Send
 * writes ASCII text, and Receive decodes the result of a single Read into the shared buffer, so in
 * message mode each Receive returns at most one message. The tests cover byte and message modes,
 * connect, read and write timeouts, disconnection and reconnection, several server instances,
 * Flush, impersonation, pipe security and disposal.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using WCF_NamedPipeEnhLib;
using Xunit;

public class PipeStreamEnhTests
{
    /// <summary>
    /// Reused across calls, so bytes outside a Read's range keep their earlier contents, which
    /// ExchangesBytesBothWays relies on.
    /// </summary>
    readonly byte[] buffer = new byte[16];

    static void Send(Stream stream, string text)
    {
        // text.Length equals the byte count only because ASCII encodes one byte per char.
        stream.Write(Encoding.ASCII.GetBytes(text), 0, text.Length);
    }

    string Receive(Stream stream, int count)
    {
        return Encoding.ASCII.GetString(buffer, 0, stream.Read(buffer, 0, count));
    }

    [Fact]
    public void ExchangesBytesBothWays()
    {
        using (var server = new NamedPipeServerStreamEnh("test.bytes", false, 4096, 4096))
        using (var client = new NamedPipeClientStreamEnh("test.bytes", false, 4096, 4096))
        {
            server.WaitForConnection();
            Send(client, "ping");
            Assert.Equal("ping", Receive(server, 16));
            Send(server, "pong");
            // Reading at offset 2 leaves "pi" from the earlier "ping" in the first two bytes, so
            // the six bytes read as "pipong".
            Assert.Equal(4, client.Read(buffer, 2, 14));
            Assert.Equal("pipong", Encoding.ASCII.GetString(buffer, 0, 6));
        }
    }

    [Fact]
    public void MessageModeKeepsBoundaries()
    {
        using (var server = new NamedPipeServerStreamEnh("test.messages", true))
        using (var client = new NamedPipeClientStreamEnh("test.messages", true))
        {
            server.WaitForConnection();
            Send(client, "one");
            // Two writes made before any read stay two messages in message mode, so each Receive
            // returns one of them.
            Send(client, "two");
            Assert.Equal("one", Receive(server, 16));
            Assert.Equal("two", Receive(server, 16));
            Send(server, "a long message");
            // A 4-byte Read of the 14-byte message gets ERROR_MORE_DATA and returns 4, and the
            // next Read returns the remaining 10.
            Assert.Equal("a lo", Receive(client, 4));
            Assert.Equal("ng message", Receive(client, 16));
        }
    }

    [Fact]
    public void WaitForConnectionTimesOutThenTakesClient()
    {
        using (var server = new NamedPipeServerStreamEnh("test.wait"))
        {
            // With no client, the 100 ms wait expires, the connect is cancelled and
            // TimeoutException is thrown. The pipe still accepts a client afterwards.
            Assert.Throws<TimeoutException>(() => server.WaitForConnection(100));
            // Runs on a task because the untimed wait blocks until the client below opens.
            Task wait = Task.Run(() => server.WaitForConnection());
            using (var client = new NamedPipeClientStreamEnh("test.wait"))
            {
                Assert.True(wait.Wait(1000));
                Send(client, "x");
                Assert.Equal("x", Receive(server, 16));
            }
        }
    }

    [Fact]
    public void ReadAndWriteTimeOut()
    {
        using (var server = new NamedPipeServerStreamEnh("test.timeout", false, 4096, 4096))
        using (var client = new NamedPipeClientStreamEnh("test.timeout", false, 4096, 4096))
        {
            server.WaitForConnection();
            server.ReadTimeout = 100;
            // The cancelled Read must not lose later data: the next Read still receives "late".
            Assert.Throws<TimeoutException>(() => server.Read(buffer, 0, 16));
            Send(client, "late");
            Assert.Equal("late", Receive(server, 16));

            client.WriteTimeout = 100;
            // 4 MiB far exceeds the 4096-byte buffers and the server reads nothing, so the write
            // cannot finish within 100 ms.
            Assert.Throws<TimeoutException>(() => client.Write(new byte[4 << 20], 0, 4 << 20));
        }
    }

    [Fact]
    public void ClientWithoutServerThrows()
    {
        Assert.Throws<IOException>(() => new NamedPipeClientStreamEnh("test.nobody"));
    }

    [Fact]
    public void DisconnectClientEndsConnectionAndServerTakesNext()
    {
        using (var server = new NamedPipeServerStreamEnh("test.disconnect"))
        {
            Assert.Throws<Exception>(() => server.DisconnectClient());
            using (var client = new NamedPipeClientStreamEnh("test.disconnect"))
            {
                server.WaitForConnection();
                server.DisconnectClient();
                // Once the server disconnects, the client's Read finds the pipe closed and returns
                // 0.
                Assert.Equal(0, client.Read(buffer, 0, 16));
            }
            using (var client = new NamedPipeClientStreamEnh("test.disconnect"))
            {
                server.WaitForConnection();
                Send(client, "next");
                Assert.Equal("next", Receive(server, 16));
            }
        }
    }

    [Fact]
    public void TwoServersOfOneNameServeOneClientEach()
    {
        using (var first = new NamedPipeServerStreamEnh("test.two"))
        using (var second = new NamedPipeServerStreamEnh("test.two"))
        using (var a = new NamedPipeClientStreamEnh("test.two"))
        using (var b = new NamedPipeClientStreamEnh("test.two"))
        {
            first.WaitForConnection();
            second.WaitForConnection();
            first.Write(new byte[] { 1 }, 0, 1);
            second.Write(new byte[] { 2 }, 0, 1);
            // Which client pairs with which server instance is not fixed, so only the sum 1 + 2 =
            // 3 is checked.
            Assert.Equal(3, a.ReadByte() + b.ReadByte());
        }
    }

    [Fact]
    public void FlushWaitsUntilOtherEndHasRead()
    {
        using (var server = new NamedPipeServerStreamEnh("test.flush"))
        using (var client = new NamedPipeClientStreamEnh("test.flush"))
        {
            server.WaitForConnection();
            Send(client, "data");
            Task flush = Task.Run(() => client.Flush());
            // Flush is expected to block while "data" is unread, so the task must not finish
            // within 200 ms. It should finish once the server reads.
            Assert.False(flush.Wait(200));
            Assert.Equal("data", Receive(server, 16));
            Assert.True(flush.Wait(1000));
        }
    }

    [Fact]
    public void ImpersonatesClientAfterRead()
    {
        using (var server = new NamedPipeServerStreamEnh("test.impersonate"))
        using (var client = new NamedPipeClientStreamEnh("test.impersonate"))
        {
            server.WaitForConnection();
            // Impersonation is expected to fail until the server has read something from the
            // client.
            Assert.Throws<Exception>(() => server.ImpersonateClient = true);
            Send(client, "me");
            Receive(server, 16);
            server.ImpersonateClient = true;
            server.ImpersonateClient = false;
        }
    }

    [Fact]
    public void PipeSecurityStillConnects()
    {
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier("S-1-1-0"), PipeAccessRights.FullControl, AccessControlType.Allow));
        using (var server = new NamedPipeServerStreamEnh("test.security", false, 4096, 4096, security))
        using (var client = new NamedPipeClientStreamEnh("test.security", false, 4096, 4096, security))
        {
            server.WaitForConnection();
            Send(client, "safe");
            Assert.Equal("safe", Receive(server, 16));
        }
    }

    [Fact]
    public void DisposeEndsConnectionAndStream()
    {
        using (var server = new NamedPipeServerStreamEnh("test.dispose"))
        {
            var client = new NamedPipeClientStreamEnh("test.dispose");
            server.WaitForConnection();
            client.Dispose();
            // Disposing the client ends the connection, which the server's Read reports as end of
            // stream.
            Assert.Equal(0, server.Read(buffer, 0, 16));
            // Each operation on the disposed client must throw ObjectDisposedException.
            Assert.Throws<ObjectDisposedException>(() => client.Read(buffer, 0, 16));
            Assert.Throws<ObjectDisposedException>(() => client.Write(buffer, 0, 16));
            Assert.Throws<ObjectDisposedException>(() => client.Flush());
        }
    }
}
