/*
 * Relays TCP traffic from a free loopback port to the target in both directions, so a test can cut
 * the network without stopping the server. Setting Cut closes every tracked socket, and the accept
 * loop then drops new connections at once; Dispose stops the listener and cuts.
 */
using System.Net;
using System.Net.Sockets;

namespace MelraNo.Tests.Cloud;

/// <summary>A loopback relay in front of the stand-in; while cut it drops every connection, as an unreachable server does.</summary>
public sealed class Relay : IDisposable
{
    /// <summary>
    /// Port 0 lets the operating system pick a free port, which Url reads back.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    /// <summary>
    /// Both sockets of each piped pair are kept here so that Cut can close them; the list is
    /// guarded by a lock because the accept loop and Cut both use it.
    /// </summary>
    private readonly List<TcpClient> _open = [];
    private readonly Uri _target;

    public Relay(string target)
    {
        _target = new Uri(target);
        _listener.Start();
        _ = AcceptAsync();
    }

    public string Url => $"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}";

    public bool Cut
    {
        get;
        set
        {
            field = value;
            // Disposing the sockets makes the copy loops end, and each loop's continuation then
            // disposes of the opposite end.
            lock (_open) { if (value) _open.ForEach(c => c.Dispose()); }
        }
    }

    private async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient inbound;
            try { inbound = await _listener.AcceptTcpClientAsync(); }
            catch (ObjectDisposedException) { return; }
            // While cut, a new connection is closed right away, which the client sees as a dropped
            // connection.
            if (Cut) { inbound.Dispose(); continue; }
            var outbound = new TcpClient();
            await outbound.ConnectAsync(_target.Host, _target.Port);
            lock (_open) _open.AddRange([inbound, outbound]);
            // Each direction copies until its source ends and then closes the other socket, so
            // closing either side tears down the whole pair.
            _ = inbound.GetStream().CopyToAsync(outbound.GetStream()).ContinueWith(_ => outbound.Dispose());
            _ = outbound.GetStream().CopyToAsync(inbound.GetStream()).ContinueWith(_ => inbound.Dispose());
        }
    }

    public void Dispose()
    {
        // Stopping the listener takes no further connections, and Cut then closes every pair still
        // open.
        _listener.Stop();
        Cut = true;
    }
}
