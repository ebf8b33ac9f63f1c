/*
 * Provides the transport over a client WebSocket. Each payload is sent as one complete text
 * message. Incoming messages, which may arrive split over several frames, are reassembled in one
 * buffer before delivery.
 */
using System;
using System.IO;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Engine;

namespace Connections;

/// <summary>Uma mensagem por frame texto WebSocket.</summary>
public sealed class WebSocketConnection : ConnectionBase
{
    readonly Uri endpoint;
    readonly ClientWebSocket socket = new();

    public WebSocketConnection(Uri ep)
    {
        endpoint = ep;
        // Sends keep-alive pings every 20 seconds.
        socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
    }

    protected override Task ConnectAsync(CancellationToken ct) => socket.ConnectAsync(endpoint, ct);

    protected override Task SendAsync(byte[] p, CancellationToken ct)
        => socket.SendAsync(new ArraySegment<byte>(p), WebSocketMessageType.Text, true, ct);

    protected override async Task ReceiveAsync(CancellationToken ct)
    {
        var buf = new byte[60000];
        while (!ct.IsCancellationRequested)
        {
            int n = 0;
            // Appends each fragment at offset n until EndOfMessage arrives.
            while (true)
            {
                // A message that fills all 60000 bytes without ending is rejected as invalid data.
                if (n >= buf.Length) throw new InvalidDataException();
                var result = await socket.ReceiveAsync(buf.AsMemory(n), ct).ConfigureAwait(false);
                // A close from the server ends ReceiveAsync normally, and the session then reports
                // it through RaiseError.
                if (result.MessageType == WebSocketMessageType.Close) return;
                n += result.Count;
                if (result.EndOfMessage) break;
            }
            // Empty messages are skipped.
            if (n > 0) DeliverMessage(buf.AsSpan(0, n));
        }
    }

    protected override void Disconnect()
    {
        try
        {
            // Sends a close frame only on an open socket and waits at most 300 ms for it. Abort
            // then tears the socket down either way.
            if (socket.State == WebSocketState.Open)
                socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure,
                    AppHost.StringTable.aI(), CancellationToken.None).Wait(300);
        }
        catch { }
        try { CancellationSource.Cancel(); } catch { }
        try { socket.Abort(); } catch { }
    }
}
