/*
 * Each test runs against a loopback listener on a port the system picks: connect, send and
 * receive, close, reconnecting, the peer closing or resetting, and failed connects. The
 * constructor starts the listener and subscribes to every client event, so a test reads the events
 * in order and accepts the client's connection itself. Dispose closes the client, then every
 * accepted socket, then the listener.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;
using ZennoVex;

// A TcpListener on 127.0.0.1 stands in for the device. Every event of the client is queued by
// name, and Next() waits a few seconds for the next one.
public class SocketClientTests : IDisposable
{
    /// <summary>
    /// Milliseconds; bounds both the event wait in Next and blocking receives on accepted sockets,
    /// so a missing event or byte fails a test instead of hanging it.
    /// </summary>
    private const int Timeout = 5000;
    /// <summary>
    /// Port 0 lets the system choose a free port, read back through Port once the listener has
    /// started.
    /// </summary>
    private readonly TcpListener server = new TcpListener(IPAddress.Loopback, 0);
    /// <summary>
    /// Accepted peers are kept so Dispose can release them after each test.
    /// </summary>
    private readonly List<Socket> accepted = new List<Socket>();
    private readonly BlockingCollection<string> events = new BlockingCollection<string>();
    private readonly SocketClient client;

    public SocketClientTests()
    {
        // Must run before Port is read on the next line, because the real port is assigned on
        // Start.
        this.server.Start();
        this.client = new SocketClient("127.0.0.1", this.Port);
        this.client.ConnectEvent += () => this.events.Add("Connect");
        this.client.DataArrivalEvent += data => this.events.Add("Data:" + data);
        this.client.DisconnectEvent += () => this.events.Add("Disconnect");
        this.client.CloseEvent += () => this.events.Add("Close");
        // The error text is dropped because the tests compare event names only.
        this.client.ErrorEvent += error => this.events.Add("Error");
    }

    private int Port => ((IPEndPoint)this.server.LocalEndpoint).Port;

    public void Dispose()
    {
        this.client.Socket_Close();
        this.accepted.ForEach(peer => peer.Dispose());
        this.server.Stop();
    }

    /// <summary>
    /// On timeout this returns "no event", so the caller's Assert.Equal fails and shows the missing
    /// event.
    /// </summary>
    private string Next() => this.events.TryTake(out string e, Timeout) ? e : "no event";

    private Socket Accept()
    {
        Socket peer = this.server.AcceptSocket();
        peer.ReceiveTimeout = Timeout;
        this.accepted.Add(peer);
        return peer;
    }

    private Socket Connect()
    {
        // The client can report Connect before the test accepts, because the listener's backlog
        // completes the handshake.
        this.client.Socket_Connect();
        Assert.Equal("Connect", this.Next());
        Assert.Equal(ClientState.Connect, this.client.SckState);
        return this.Accept();
    }

    private void AssertArrives(Socket peer, string text)
    {
        peer.Send(Encoding.ASCII.GetBytes(text));
        Assert.Equal("Data:" + text, this.Next());
    }

    [Fact]
    public void ConnectSendAndReceive()
    {
        Socket peer = this.Connect();
        Assert.True(this.client.SendData("Grüße 42"));
        byte[] sent = new byte[8];
        // Blocks until all eight bytes arrive or the receive timeout ends the read.
        new NetworkStream(peer).ReadExactly(sent);
        // Eight bytes for eight characters means one byte per character, with ü as FC and ß as DF.
        Assert.Equal("47-72-FC-DF-65-20-34-32", BitConverter.ToString(sent));
        this.AssertArrives(peer, "hello");
        this.AssertArrives(peer, "world");
    }

    [Fact]
    public void CloseThenConnectAgain()
    {
        this.Connect();
        this.client.Socket_Close();
        Assert.Equal("Close", this.Next());
        Assert.Equal(ClientState.Disconnect, this.client.SckState);
        // After a close, SendData reports failure by returning false rather than throwing.
        Assert.False(this.client.SendData("lost"));
        // A second close on a closed client is expected to return without throwing.
        this.client.Socket_Close();
        this.client.Socket_Connect("127.0.0.1", this.Port);
        Assert.Equal("Connect", this.Next());
    }

    [Fact]
    public void ConnectAndCloseNeedNoSubscribedEvents()
    {
        SocketClient bare = new SocketClient("127.0.0.1", this.Port);
        bare.Socket_Connect();
        Assert.Equal(ClientState.Connect, bare.SckState);
        this.Accept();
        bare.Socket_Close();
        Assert.Equal(ClientState.Disconnect, bare.SckState);
    }

    [Fact]
    public void ReconnectWhileConnectedReplacesTheLink()
    {
        Socket old = this.Connect();
        this.client.Socket_Connect();
        Assert.Equal("Connect", this.Next());
        Assert.Equal(ClientState.Connect, this.client.SckState);
        Socket peer = this.Accept();
        // Receive returning zero bytes shows the client ended the old connection with an orderly
        // close.
        Assert.Equal(0, old.Receive(new byte[1]));
        this.AssertArrives(peer, "again");
    }

    [Fact]
    public void ServerCloseRaisesDisconnectEventAndConnectWorksAfter()
    {
        Socket peer = this.Connect();
        peer.Shutdown(SocketShutdown.Both);
        peer.Close();
        Assert.Equal("Disconnect", this.Next());
        Assert.Equal(ClientState.Disconnect, this.client.SckState);
        Thread.Sleep(500);
        this.AssertArrives(this.Connect(), "back");
    }

    [Fact]
    public void ServerResetRaisesDisconnectEventAndFirstConnectWorks()
    {
        Socket peer = this.Connect();
        // Linger enabled with a zero timeout makes Close send a reset instead of an orderly close.
        peer.LingerState = new LingerOption(true, 0);
        peer.Close();
        Assert.Equal("Disconnect", this.Next());
        this.AssertArrives(this.Connect(), "back");
    }

    [Fact]
    public void FailedConnectRaisesErrorEvent()
    {
        int port = this.Port;
        // With the listener stopped nothing listens on the port, so the connect attempt is
        // refused.
        this.server.Stop();
        this.client.Socket_Connect("127.0.0.1", port);
        Assert.Equal("Error", this.Next());
        Assert.Equal(ClientState.Disconnect, this.client.SckState);
    }

    [Fact]
    public void ConnectWithAddressThatIsNoIpRaisesErrorEvent()
    {
        this.client.Socket_Connect("not.an.ip", this.Port);
        Assert.Equal("Error", this.Next());
        Assert.Equal(ClientState.Disconnect, this.client.SckState);
        Assert.False(this.client.SendData("lost"));
        // No further event within half a second, so the bad address raised just the one Error.
        Assert.False(this.events.TryTake(out _, 500));
        this.client.Socket_Connect("127.0.0.1", this.Port);
        Assert.Equal("Connect", this.Next());
        Assert.Equal(ClientState.Connect, this.client.SckState);
    }
}
