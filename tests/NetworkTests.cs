// Network play: the mDNS wire format, sessions on loopback, address forms and the room rules.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Engine;
using Xunit;

namespace ShootAndDestroy.Tests;

/// <summary>
/// Sessions run on real loopback sockets, and their callbacks fire only when the test thread
/// delivers them through PumpUntil.
/// </summary>
public class NetworkTests
{
    // Connections stay open until the process ends: closing one reports a translated error, which
    // needs the engine. Holding them here keeps them from being collected and closed.
    private static readonly List<object> Alive = new();

    // Delivers what the network threads posted, as Main does each frame, until the condition holds.
    private static bool PumpUntil(Func<bool> condition)
    {
        // A five-second limit makes a stalled exchange fail the surrounding Assert.True instead of
        // hanging the run.
        var end = DateTime.UtcNow.AddSeconds(5);
        while (DateTime.UtcNow < end)
        {
            // Callbacks posted by the network threads run here, on the test thread.
            NetworkHelpers.RunPending();
            if (condition()) return true;
            Thread.Sleep(10);
        }
        return false;
    }

    [Fact]
    public void BrowserListsAnsweredLobbyDropsItOnGoodbyeAndRefusesMalformedPackets()
    {
        var responder = new MdnsResponder("Lobby One", 47777);
        var browser = new MdnsBrowser();
        int changes = 0;
        // Changed fires once per change to the list of services.
        browser.Changed = () => changes++;
        List<IPAddress> self = [IPAddress.Loopback];

        // A query with id 3 asks for PTR records of the service names.
        byte[] packet = DnsPacket.BuildQuery(3, (DnsPacket.ServiceNames, DnsPacket.TypePtr));
        var query = DnsPacket.ParseMessage(packet)!;
        // The responder answers the parsed query, just as it would answer one from the wire.
        var (an, ar) = responder.BuildAnswers(query, 10, self);
        // The answers go through BuildResponse and ParseMessage, so the browser reads wire-format
        // bytes.
        browser.HandleMessage(DnsPacket.ParseMessage(DnsPacket.BuildResponse(query.Id, query.Questions, an, ar))!);
        var lobby = Assert.Single(browser.Services);
        // The host comes from the address list handed to the responder, here loopback.
        Assert.Equal(new MdnsBrowser.ServiceEndpoint("Lobby One", "127.0.0.1", 47777), lobby);

        // With no query and 0 in place of 10, the responder builds the records that make the
        // browser drop the lobby.
        var (gone, extra) = responder.BuildAnswers(null, 0, self);
        browser.HandleMessage(DnsPacket.ParseMessage(DnsPacket.BuildResponse(0, null, gone, extra))!);
        Assert.Empty(browser.Services);
        // The count is one change for the add and one for the removal.
        Assert.Equal(2, changes);

        // Eleven bytes are fewer than the 12-byte DNS header, so parsing fails.
        Assert.Null(DnsPacket.ParseMessage(packet[..11]));
        packet[5] = 9; // claims nine questions where one stands
        Assert.Null(DnsPacket.ParseMessage(packet));
    }

    [Fact]
    public void HostAdmitsTwoClientsRelaysStateAndRoutesClampedHit()
    {
        // Port 0 lets the system pick a free port, which BoundPort reports.
        var host = Session.StartHost("Host", 2, loopbackOnly: true, port: 0);
        var hostSeen = new List<RoomState>();
        host.PeerMessage = hostSeen.Add;
        var alice = Session.JoinAddress("127.0.0.1", host.BoundPort, "Alice");
        var aliceSeen = new List<RoomState>();
        alice.PeerMessage = aliceSeen.Add;
        Alive.AddRange([host, alice]);
        // The host holds id 0, so the first client gets id 1.
        Assert.True(PumpUntil(() => alice.LocalId == 1));
        var bob = Session.JoinAddress("127.0.0.1", host.BoundPort, "Bob");
        var bobSeen = new List<RoomState>();
        bob.PeerMessage = bobSeen.Add;
        Alive.Add(bob);
        // Waiting until Alice lists three names makes sure Bob's arrival has been relayed to her.
        Assert.True(PumpUntil(() => bob.LocalId == 2 && alice.PlayerNames.Count == 3));

        // Bob's MapNumber equals the 2 passed to StartHost.
        Assert.Equal(2, bob.MapNumber);
        Assert.Equal(new Dictionary<int, string> { [0] = "Host", [1] = "Alice", [2] = "Bob" }, bob.PlayerNames);
        Assert.Equal("Bob", alice.PlayerNames[2]);
        Assert.Equal(2, host.PeerCount);

        alice.Send(new RoomState { Kind = AppHost.StringTable.cj(), Position = [1f, 2f, 3f] });
        // Alice sends damage 900 aimed at Bob, whose id is 2.
        alice.Send(new RoomState { Kind = AppHost.StringTable.cL(), victim = 2, Damage = 900f });
        Assert.True(PumpUntil(() => bobSeen.Count(m => m.Kind == AppHost.StringTable.cL()) == 1));
        var state = Assert.Single(bobSeen, m => m.Kind == AppHost.StringTable.cj());
        // The relay stamps the sender's id, 1, on the message.
        Assert.Equal(1, state.Id);
        Assert.Equal(new[] { 1f, 2f, 3f }, state.Position);
        // The host sees Alice's position message as well as Bob.
        Assert.Contains(hostSeen, m => m.Kind == AppHost.StringTable.cj() && m.Id == 1);
        var hit = Assert.Single(bobSeen, m => m.Kind == AppHost.StringTable.cL());
        // The damage sent as 900 arrives as 250.
        Assert.Equal(250f, hit.Damage);
        Assert.Equal(1, hit.Id);
        // The hit goes only to its victim: it is not echoed back to Alice and does not reach the
        // host.
        Assert.DoesNotContain(aliceSeen, m => m.Kind == AppHost.StringTable.cL());
        Assert.DoesNotContain(hostSeen, m => m.Kind == AppHost.StringTable.cL());
    }

    [Fact]
    public void ClientJoinsWebSocketServerByUrl()
    {
        // Binding to port 0 and stopping at once frees a port that HttpListener can then take.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        Alive.Add(server);
        RoomState? hello = null;
        // The server accepts one WebSocket, reads the client's first message and replies with id 5
        // and map 3.
        _ = Task.Run(async () =>
        {
            var context = await server.GetContextAsync();
            var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
            Alive.Add(socket);
            var buffer = new byte[4096];
            var got = await socket.ReceiveAsync(buffer, CancellationToken.None);
            hello = RoomState.Deserialize(buffer.AsSpan(0, got.Count));
            byte[] welcome = new RoomState { Kind = AppHost.StringTable.aAV(), Id = 5, Map = 3 }.Serialize();
            await socket.SendAsync(welcome, WebSocketMessageType.Text, true, CancellationToken.None);
        });

        var address = NetworkHelpers.ParseAddress($"ws://127.0.0.1:{port}/")!.Value;
        var session = Session.Join(address, "Wes");
        Alive.Add(session);
        RoomState? welcomed = null;
        session.StateReceived = m => welcomed = m;
        Assert.True(PumpUntil(() => welcomed != null));
        // The client's first message carries the kind ZI, version 2 and the player's name.
        Assert.Equal(AppHost.StringTable.ZI(), hello!.Kind);
        Assert.Equal(2, hello.Version);
        Assert.Equal("Wes", hello.Name);
        // The session takes its id and map from the server's reply.
        Assert.Equal(5, session.LocalId);
        Assert.Equal(3, session.MapNumber);
    }

    [Fact]
    public void AddressFormsParseAndBadOnesAreRefused()
    {
        // The input is trimmed, and a host with no port gets DefaultPort.
        Assert.Equal(("example.org", NetworkHelpers.DefaultPort), NetworkHelpers.ParseHostPort(" example.org "));
        Assert.Equal(("10.0.0.2", 9000), NetworkHelpers.ParseHostPort("10.0.0.2:9000"));
        Assert.Equal(("::1", 8080), NetworkHelpers.ParseHostPort("[::1]:8080"));
        // A bare IPv6 address without brackets is read wholly as the host.
        Assert.Equal(("fe80::1", NetworkHelpers.DefaultPort), NetworkHelpers.ParseHostPort("fe80::1"));
        // These fail with an empty string, a missing port, port 0, a port above 65535, text after
        // the bracket, a leading hyphen and a space.
        foreach (string bad in new[] { "", "host:", "host:0", "host:70000", "[::1]x", "-host", "ho st" })
        {
            Assert.Null(NetworkHelpers.ParseAddress(bad));
        }

        // The scheme matches case-insensitively, and wss takes port 443 when none is given.
        var wss = NetworkHelpers.ParseAddress("WSS://play.example/room")!.Value;
        Assert.True(wss.IsWebSocket);
        Assert.Equal(443, wss.Port);
        Assert.Equal(8080, NetworkHelpers.ParseAddress("ws://[::1]:8080/")!.Value.Port);
        Assert.Null(NetworkHelpers.ParseAddress("ws://user@host/"));
        // Only ws and wss URLs are accepted, and user info in the URL is refused.
        Assert.Null(NetworkHelpers.ParseAddress("http://host/"));

        var v6 = NetworkHelpers.ParseAddress("[::1]:47778")!.Value;
        Assert.Equal("[::1]:47778", NetworkHelpers.FormatAddress(v6));
        // FormatAddress brackets IPv6 hosts, so its output parses back to the same address.
        Assert.Equal(v6, NetworkHelpers.ParseAddress(NetworkHelpers.FormatAddress(v6)));
    }

    [Fact]
    public void RoomStateAndSessionRulesClampWhatArrives()
    {
        Assert.Null(RoomState.Deserialize(Encoding.UTF8.GetBytes("{\"t\":\"\"}")));
        // An id given as a string instead of a number makes the whole message fail.
        Assert.Null(RoomState.Deserialize(Encoding.UTF8.GetBytes("{\"t\":\"x\",\"id\":\"4\"}")));
        // A buffer of MaxPayloadBytes zero bytes is refused.
        Assert.Null(RoomState.Deserialize(new byte[NetworkHelpers.MaxPayloadBytes]));
        Assert.Equal(new Godot.Vector3(0f, 9999.5f, 0f), RoomState.ToVector3([0f, 9999.5f, 0f])!.Value);
        // A coordinate of 9999.5 passes while 10000 fails, so the bound lies between them.
        Assert.Null(RoomState.ToVector3([0f, 10000f, 0f]));
        Assert.Null(RoomState.ToVector3([0f, 0f]));
        // NaN components become 0.
        Assert.Equal(new[] { 1f, 0f, 2f }, RoomState.ToFloats(new Godot.Vector3(1f, float.NaN, 2f)));

        var session = Session.StartHost("Rules", 1, loopbackOnly: true, port: 0);
        Alive.Add(session);
        session.SetVotes([5, -3, 4000, 9]);
        // Negative votes become 0, 4000 becomes 1000, and only three entries are kept, so the 9 is
        // dropped.
        Assert.Equal(new[] { 5, 0, 1000 }, session.Votes);
        session.SetScores([null!, new ProfileDetail { Id = 3, Name = " Al\nex ", Level = -4, Rank = 200000 }]);
        var row = Assert.Single(session.Scores);
        // The null row is skipped, the name is trimmed with its newline removed, the level is
        // raised to 0 and the rank is cut to 100000.
        Assert.Equal(("Alex", 0, 100000), (row.Name, row.Level, row.Rank));
        Assert.False(Session.IsValidRoomCode("ABC12"));
        Assert.False(Session.IsValidRoomCode(null!));
    }

    [Fact]
    public void ServerListKeepsValidRowsOfTheFirstEight()
    {
        string rows = "{\"name\":\"Good\",\"address\":\" play.example:47777 \"}," +
                      "{\"name\":\"NoAddress\"}," +
                      "{\"name\":\"Bad\",\"address\":\"not a host\"}," +
                      "null," +
                      "{\"name\":\"Web\",\"address\":\"wss://play.example/\"}," +
                      string.Join(",", Enumerable.Repeat("{\"name\":\"Late\",\"address\":\"late.example\"}", 5));
        var list = ServerList.ParseServers(Encoding.UTF8.GetBytes("{\"servers\":[" + rows + "]}"));
        // Only the first eight rows are read: Good, NoAddress, Bad, null, Web and three Late rows,
        // and only rows with a valid address are kept.
        Assert.Equal(new[] { "Good", "Web", "Late", "Late", "Late" }, list.Select(e => e.Name));
        // The stored address is trimmed.
        Assert.Equal("play.example:47777", list[0].Address);
        Assert.Empty(ServerList.ParseServers(new byte[20000]));
        // Truncated JSON gives an empty list instead of an exception.
        Assert.Empty(ServerList.ParseServers(Encoding.UTF8.GetBytes("{\"servers\":")));
    }
}
