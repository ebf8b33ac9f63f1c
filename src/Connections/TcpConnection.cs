/*
 * Provides the transport over TCP. It connects dual-stack unless it is given an already accepted
 * client. Each outbox payload is written behind a 4-byte big-endian length, and incoming frames
 * are read into a reused buffer that is passed to DeliverMessage.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Engine;

namespace Connections;

/// <summary>TCP: stream ordenado, prefixo de 4 bytes (big-endian) + payload.</summary>
public sealed class TcpConnection : ConnectionBase
{
    TcpClient? client;
    NetworkStream? stream;
    readonly string host = "";
    readonly int port;

    public TcpConnection(string host, int port) { this.host = host; this.port = port; }
    /// <summary>
    /// An accepted client is already connected, so ConnectAsync only takes its stream.
    /// </summary>
    public TcpConnection(TcpClient accepted) { this.client = accepted; }

    protected override async Task ConnectAsync(CancellationToken ct)
    {
        if (client == null)
        {
            try
            {
                // A dual-mode IPv6 socket can reach both IPv4 and IPv6 hosts. If that socket can't
                // be created, a default client is used instead.
                client = new TcpClient(AddressFamily.InterNetworkV6);
                client.Client.DualMode = true;
            }
            catch
            {
                client?.Dispose();
                client = new TcpClient();
            }

            // Disables Nagle batching so small state frames go out immediately.
            client.NoDelay = true;
            await client.ConnectAsync(host, port, ct).ConfigureAwait(false);
        }
        client.NoDelay = true;
        stream = client.GetStream();
    }

    protected override async Task SendAsync(byte[] p, CancellationToken ct)
    {
        var frame = new byte[4 + p.Length];
        // Example: a 300-byte payload gets the header bytes 00 00 01 2C.
        frame[0] = (byte)(p.Length >> 24);
        frame[1] = (byte)(p.Length >> 16);
        frame[2] = (byte)(p.Length >> 8);
        frame[3] = (byte)p.Length;
        Buffer.BlockCopy(p, 0, frame, 4, p.Length);
        await stream!.WriteAsync(frame, ct).ConfigureAwait(false);
    }

    protected override async Task ReceiveAsync(CancellationToken ct)
    {
        var h = new byte[4];
        // Reused for every frame. This works because DeliverMessage deserializes synchronously,
        // before the next read overwrites the buffer.
        var buf = new byte[60000];
        while (!ct.IsCancellationRequested)
        {
            await stream!.ReadExactlyAsync(h, ct).ConfigureAwait(false);
            int n = (h[0] << 24) | (h[1] << 16) | (h[2] << 8) | h[3];
            // A zero, negative or oversized length is treated as corrupt stream data and is
            // reported through the InvalidDataException path.
            if (n <= 0 || n >= 60000) throw new InvalidDataException();
            await stream.ReadExactlyAsync(buf.AsMemory(0, n), ct).ConfigureAwait(false);
            DeliverMessage(buf.AsSpan(0, n));
        }
    }

    protected override void Disconnect()
    {
        // Cancelling first stops pending reads and the sender loop before the socket is closed.
        try { CancellationSource.Cancel(); } catch { }
        try { client?.Close(); } catch { }
    }
}
