/*
 * Runs an mDNS responder for this instance. Start binds a shared UDP socket on port 5353 and joins
 * the multicast group on each local address. It then launches two background tasks on one
 * cancellation token: one announces three times and the other answers queries. Both tasks build
 * their records through BuildAnswers and serialize them with DnsPacket.BuildResponse. Stop only
 * acts after a successful Start; it sends a zero-TTL announcement while the socket is still open,
 * then cancels the tasks and closes the socket.
 */
using Godot;
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using static Engine.DnsPacket;

namespace Engine;

/// <summary>
/// Announces this instance over mDNS and answers queries for it
/// </summary>
public sealed class MdnsResponder
{
    private const int MdnsPort = 5353;
    private const ushort TypeA = 1;
    private const ushort TypePtr = 12;
    private const ushort TypeTxt = 16;
    private const ushort TypeSrv = 33;
    private const ushort TypeAny = 255;

    /// <summary>
    /// Owner name of the SRV and TXT records and target of the PTR record. It holds the instance
    /// label, cut to 63 bytes, followed by the DnsPacket.ServiceNames labels.
    /// </summary>
    private readonly string[] _hostLabels;
    /// <summary>
    /// Owner name of the A records and target of the SRV record, built in the constructor from
    /// GetHostLabel and ProtocolLabel.
    /// </summary>
    private readonly string[] _serviceName;
    private readonly ushort _port;
    private UdpClient? _udpClient;
    private CancellationTokenSource? _cts;

    public string InstanceName => _hostLabels[0];

    public MdnsResponder(string instanceName, int port)
    {
        _hostLabels = [DnsPacket.TruncateUtf8(instanceName, 63), .. DnsPacket.ServiceNames];
        _serviceName = [DnsPacket.GetHostLabel(), AppHost.StringTable.ProtocolLabel()];
        // The cast keeps only the low 16 bits, so a port above 65535 wraps instead of throwing.
        _port = (ushort)port;
    }

    /// <summary>
    /// Returns the answer list and the additional list for one query, or for an unsolicited
    /// announcement when qst is null. Each matched record enters the answer list once. Every other
    /// record except PTR goes into the additional list, so the querier gets SRV, TXT and address
    /// data in the same packet. If no question matched, both lists come back empty.
    /// </summary>
    public (System.Collections.Generic.List<DnsRecord>, System.Collections.Generic.List<DnsRecord>) BuildAnswers(
        DnsMessage? qst, 
        uint ttl, 
        System.Collections.Generic.List<IPAddress> selfIPs)
    {
        var an = new System.Collections.Generic.List<DnsRecord>();
        var ar = new System.Collections.Generic.List<DnsRecord>();
        var ptrAns = new DnsRecord
        {
            Labels = DnsPacket.ServiceNames,
            RecordType = TypePtr,
            Ttl = ttl * 45,
            Targets = _hostLabels
        };

        var srvAns = new DnsRecord
        {
            Labels = _hostLabels,
            RecordType = TypeSrv,
            Ttl = ttl,
            Port = _port,
            Targets = _serviceName
        };

        var txtAns = new DnsRecord
        {
            Labels = _hostLabels,
            RecordType = TypeTxt,
            Ttl = ttl * 45
        };

        var aAnswers = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(selfIPs, ip => new DnsRecord
        {
            Labels = _serviceName,
            RecordType = TypeA,
            Ttl = ttl,
            Address = ip
        }));

        bool addL = false;
        var qs = qst?.Questions ?? new System.Collections.Generic.List<(string[] Name, ushort Type)>();

        foreach (var (name, typ) in qs)
        {
            var nameMatches = DnsPacket.NamesEqual(name, DnsPacket.ServiceNames);
            var svcMatches = DnsPacket.NamesEqual(name, _hostLabels);
            var locMatches = DnsPacket.NamesEqual(name, _serviceName);
            // Clears bit 15 so the comparisons below see the plain type; ListenLoop reads the same
            // bit as a request for a direct reply.
            var nS = (ushort)(typ & 0x7fff);
            // The continue statements skip the later checks for a question once it has matched, so
            // an ANY question for the instance name gets SRV but not TXT.
            if (nameMatches && nS is TypePtr or TypeAny)
            {
                if (!an.Contains(ptrAns)) an.Add(ptrAns);
                addL = true;
                continue;
            }
            if (svcMatches && nS is TypeSrv or TypeAny)
            {
                if (!an.Contains(srvAns)) an.Add(srvAns);
                addL = true;
                continue;
            }
            if (svcMatches && nS == TypeTxt)
            {
                if (!an.Contains(txtAns)) an.Add(txtAns);
                addL = true;
            }
            else if (locMatches && nS is TypeA or TypeAny)
            {
                foreach (var aAn in aAnswers)
                {
                    if (!an.Contains(aAn)) an.Add(aAn);
                }
                addL = true;
            }
        }

        // An announcement has no questions, so PTR becomes the only answer and the other records
        // follow as additional ones.
        if (qst is null)
        {
            an.Add(ptrAns);
            addL = true;
        }

        if (!addL) return (an, ar);

        var aAnAl = System.Linq.Enumerable.Concat(new[] { ptrAns, srvAns, txtAns }, aAnswers);
        foreach (var addAn in aAnAl)
        {
            // PTR never enters the additional list, even when only SRV, TXT or A was asked for.
            if (!an.Contains(addAn) && !ReferenceEquals(addAn, ptrAns))
                ar.Add(addAn);
        }

        return (an, ar);
    }

    public void Start()
    {
        UdpClient? client = null;
        try
        {
            client = new UdpClient(AddressFamily.InterNetwork);
            // ReuseAddress must be set before Bind so the socket can share port 5353 with other
            // mDNS software on the host.
            client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            client.Client.Bind(new IPEndPoint(IPAddress.Any, MdnsPort));

            var selfIPs = NetworkHelpers.GetLocalAddresses(true);
            // Joins once per local address and ignores addresses where the join fails; with no
            // addresses it falls back to the default interface.
            foreach (var ip in selfIPs)
            {
                try
                {
                    client.JoinMulticastGroup(DnsPacket.MulticastAddress, ip);
                }
                catch (Exception)
                {
                }
            }
            if (selfIPs.Count == 0) { client.JoinMulticastGroup(DnsPacket.MulticastAddress); }
            // Loopback lets other instances on the same machine receive this instance's packets.
            client.MulticastLoopback = true;
        }
        catch (Exception e)
        {
            GD.Print(AppHost.StringTable.P2PStartError() + e.Message);
            // Leaving _udpClient null makes Announce and Stop do nothing after a failed start.
            _udpClient = null;
            return;
        }
        _udpClient = client;
        _cts = new CancellationTokenSource();
        var c = _cts.Token;
        // Both tasks share the token that Stop cancels.
        _ = Task.Run(() => AnnounceWithBoff(c));
        _ = Task.Run(() => ListenLoop(c));
    }

    private async Task AnnounceWithBoff(CancellationToken cancellationToken)
    {
        // Sends at most three announcements with waits of 1, 2 and 4 seconds, so they go out at
        // about 0, 1 and 3 seconds. Cancellation during a wait ends the loop.
        for (var i = 0; i < 3 && !cancellationToken.IsCancellationRequested; i++)
        {
            Announce(120);
            try
            {
                await Task.Delay(1000 * (1 << i), cancellationToken).ConfigureAwait(false);
            }
            catch (Exception)
            {
                break;
            }
        }
    }

    private async Task ListenLoop(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            UdpReceiveResult recv;
            try
            {
                // A receive error other than cancellation is skipped, and the loop keeps
                // listening.
                recv = await _udpClient!.ReceiveAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception)
            {
                if (cancellationToken.IsCancellationRequested) break;
                continue;
            }

            var msg = DnsPacket.ParseMessage(recv.Buffer);

            // Only parsed queries with at least one question get a reply; responses from other
            // hosts are ignored.
            if (msg is null || msg.IsResponse || msg.Questions.Count == 0)
                continue;

            // A source port other than 5353 gets a 10-second TTL, its own ID, its questions echoed
            // and a reply only to the sender. Queries from port 5353 get ID 0, no question section
            // and a 120-second TTL.
            var shouldRespondUnicast = recv.RemoteEndPoint.Port != MdnsPort;
            var ttl = shouldRespondUnicast ? 10u : 120u;

            var selfIPs = NetworkHelpers.GetLocalAddresses(false);
            var (an, ar) = BuildAnswers(msg, ttl, selfIPs);
            if (an.Count == 0) continue;

            var queryId = shouldRespondUnicast ? msg.Id : (ushort)0;
            var questionsField = shouldRespondUnicast ? msg.Questions : null;

            var packet = DnsPacket.BuildResponse(queryId, questionsField, an, ar);
            try
            {
                // A query from port 5353 with bit 15 set on any question type also gets a direct
                // copy, in addition to the multicast reply below.
                if (shouldRespondUnicast || System.Linq.Enumerable.Any(msg.Questions, q => (q.Item2 & 0x8000) != 0))
                {
                    await _udpClient!.SendAsync(packet, recv.RemoteEndPoint, cancellationToken).ConfigureAwait(false);
                }
                if (!shouldRespondUnicast)
                {
                    await _udpClient!.SendAsync(packet, new IPEndPoint(DnsPacket.MulticastAddress, MdnsPort), cancellationToken).ConfigureAwait(false);
                }
            }
            catch (Exception) { }
        }
    }

    private void Announce(uint ttl)
    {
        var client = _udpClient;
        if (client is null) return;
        var selfIPs = NetworkHelpers.GetLocalAddresses(false);
        // With no question, BuildAnswers always yields the PTR answer, so this packet is never
        // empty.
        var (an, ar) = BuildAnswers(null, ttl, selfIPs);
        var packet = DnsPacket.BuildResponse(0, null, an, ar);
        try
        {
            client.Send(packet, packet.Length, new IPEndPoint(DnsPacket.MulticastAddress, MdnsPort));
        }
        catch (Exception) { }
    }

    public void Stop()
    {
        if (_udpClient is null) return;
        // The zero-TTL announcement goes out before cancel and close, while the socket still
        // works, and tells listeners to drop the cached records.
        Announce(0);
        try
        {
            _cts?.Cancel();
        }
        catch (Exception) { }
        try
        {
            _udpClient.Close();
        }
        catch (Exception) { }
        // Clearing the field makes a second Stop return early.
        _udpClient = null;
    }
}
