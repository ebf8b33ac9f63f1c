// Network play: the mDNS wire format, sessions on loopback, address forms and the room rules.
using Engine;
using Xunit;

namespace ShootAndDestroy.Tests;

public class NetworkTests
{
    [Fact]
    public void DnsQueryRoundTripsAndMalformedPacketIsRefused()
    {
        byte[] packet = DnsPacket.BuildQuery(7, (DnsPacket.ServiceNames, DnsPacket.TypePtr));
        var message = DnsPacket.ParseMessage(packet);
        Assert.NotNull(message);
        Assert.Equal(7, message!.Id);
        Assert.False(message.IsResponse);
        var (name, type) = Assert.Single(message.Questions);
        Assert.True(DnsPacket.NamesEqual(DnsPacket.ServiceNames, name));
        Assert.Equal(DnsPacket.TypePtr, type);

        Assert.Null(DnsPacket.ParseMessage(packet[..11]));
        packet[5] = 9; // claims nine questions where one stands
        Assert.Null(DnsPacket.ParseMessage(packet));
    }
}
