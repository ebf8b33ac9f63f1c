/*
 * Runs one connection session in the background. Start connects within an eight-second limit. A
 * separate task then sends outbox frames through SendAsync while the session task loops in
 * ReceiveAsync. Subclasses supply the transport and call DeliverMessage for each received payload.
 * Every failure path, and Shutdown, goes through RaiseError, where only the first call takes
 * effect: it completes the outbox and posts ErrorRaised once to the main thread, and from then on
 * Closed blocks further enqueueing and delivery.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Engine;

/// <summary>Canal da linha quente. Mantém uma conexão persistente (TCP ou
/// WebSocket). Toda saída passa por uma fila limitada, e nenhuma chamada de
/// rede bloqueia o ciclo de frame.</summary>
public abstract class ConnectionBase
{
    /// <summary>Estado recebido, entregue na thread principal.</summary>
    public Action<RoomState>? MessageReceived;
    /// <summary>Notificação de falha ou encerramento. Mensagem humana.</summary>
    public Action<string>? ErrorRaised;

    /// <summary>Protegido por `Interlocked.Exchange`: garante um único
    /// `ErrorRaised` mesmo se várias falhas ocorrerem em ordem concorrente.</summary>
    int closedFlag;
    /// <summary>
    /// Set only by Shutdown. Posted callbacks check it, so states already queued for the main
    /// thread are dropped after a deliberate shutdown.
    /// </summary>
    int shutdownFlag;
    protected readonly CancellationTokenSource CancellationSource = new();
    /// <summary>
    /// Holds at most 512 serialized frames. When it is full, a write discards the oldest one, so a
    /// stalled link keeps only the most recent states. Only the sender task reads from it.
    /// </summary>
    readonly Channel<byte[]> outbox = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(512)
    {
        FullMode = BoundedChannelFullMode.DropOldest,
        SingleReader = true
    });

    protected abstract Task ConnectAsync(CancellationToken ct);
    protected abstract Task SendAsync(byte[] payload, CancellationToken ct);
    protected abstract Task ReceiveAsync(CancellationToken ct);
    protected abstract void Disconnect();

    public bool Closed => Volatile.Read(ref closedFlag) != 0;

    /// <summary>Enfileira os bytes do frame para envio em background;
    /// drop-oldest evita crescimento ilimitado durante partição de rede.</summary>
    public void EnqueueMessage(RoomState v)
    {
        if (Closed) return;
        var w = v.Serialize();
        // Payloads of 60000 bytes or more are dropped, which matches the 60000-byte receive
        // buffers on both transports.
        if (w == null || w.Length >= 60000) return;
        outbox.Writer.TryWrite(w);
    }

    public void Shutdown()
    {
        // Set before RaiseError so that a delivery already posted to the main thread sees it and
        // does not fire.
        Volatile.Write(ref shutdownFlag, 1);
        RaiseError(Translator.Translate(AppHost.StringTable.io()));
        Disconnect();
    }

    protected void RaiseError(string v)
    {
        // Only the first caller gets 0 back. Every later call returns here, including the extra
        // call made after a caught receive failure.
        if (Interlocked.Exchange(ref closedFlag, 1) != 0) return;
        // Completing the writer ends the sender loop's ReadAllAsync, and later TryWrite calls
        // return false.
        outbox.Writer.TryComplete();
        NetworkHelpers.PostToMainThread(() => ErrorRaised?.Invoke(v));
    }

    protected void DeliverMessage(ReadOnlySpan<byte> v)
    {
        var w = RoomState.Deserialize(v);
        if (w != null && !Closed) NetworkHelpers.PostToMainThread(() =>
        {
            // Checked again here because the callback runs later on the main thread, possibly
            // after Shutdown.
            if (Volatile.Read(ref shutdownFlag) == 0) MessageReceived?.Invoke(w);
        });
    }

    /// <summary>Dispara a conexão em background.</summary>
    public void Start() => Task.Run(RunSessionAsync);

    async Task RunSessionAsync()
    {
        try
        {
            using var hs = CancellationTokenSource.CreateLinkedTokenSource(CancellationSource.Token);
            // The token is linked, so the connect attempt ends after 8 seconds or when Disconnect
            // cancels the shared source. Either case surfaces as OperationCanceledException.
            hs.CancelAfter(TimeSpan.FromSeconds(8));
            await ConnectAsync(hs.Token).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            RaiseError(Translator.Translate(string.Concat(AppHost.StringTable.aid(), DescribeError(ex), AppHost.StringTable.Wb())));
            Disconnect();
            return;
        }

        // Fire-and-forget sender. It sends frames one at a time in queue order until the outbox
        // completes or the token is cancelled.
        _ = Task.Run(async () =>
        {
            try
            {
                await foreach (var frame in outbox.Reader.ReadAllAsync(CancellationSource.Token).ConfigureAwait(false))
                    await SendAsync(frame, CancellationSource.Token).ConfigureAwait(false);
            }
            catch (Exception) { RaiseError(Translator.Translate(AppHost.StringTable.iN())); Disconnect(); }
        });

        try
        {
            await ReceiveAsync(CancellationSource.Token).ConfigureAwait(false);
        }
        catch (InvalidDataException) { RaiseError(Translator.Translate(AppHost.StringTable.ip())); }
        catch (Exception) { RaiseError(Translator.Translate(AppHost.StringTable.iN())); }

        // Also reached when ReceiveAsync returns normally, for example after a WebSocket close
        // frame. After a caught exception this call does nothing.
        RaiseError(Translator.Translate(AppHost.StringTable.iN()));
        Disconnect();
    }

    static string DescribeError(Exception x)
    {
        // Handles the connect timeout as well as explicit cancellation.
        if (x is OperationCanceledException) return Translator.Translate(AppHost.StringTable.VB());
        var e = x.GetBaseException();
        // Uses the innermost exception's message, or its type name when that message is blank.
        return string.IsNullOrWhiteSpace(e.Message) ? e.GetType().Name : e.Message;
    }
}
