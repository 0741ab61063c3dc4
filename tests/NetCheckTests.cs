/*
 * Tests the NetCheck library directly: DNS lookup, gateway discovery and ping statistics.
 */
using System.Linq;
using NetCheck;
using Xunit;

// Runs inside the stand-in network of stubs/netns.sh: 10.77.0.1 is its gateway and DNS server.
public class NetCheckTests
{
    [Fact]
    public void DnsCheckResolvesOnlyKnownNames()
    {
        Assert.True(Dns.DnsCheck("server.netcheck.test"));
        Assert.False(Dns.DnsCheck("missing.netcheck.test"));
    }

    [Fact]
    public void GatewayAddressIsTheStandInGateway()
    {
        Assert.Equal(new[] { "10.77.0.1" }, GetGateway.GetGatewayAddress().ToArray());
    }

    [Fact]
    public void StatisticsPingCountsAnswers()
    {
        var reachable = new StatisticsPing("10.77.0.1", "gateway", 3);
        Assert.Equal(3, reachable.Sent);
        Assert.Equal(3, reachable.Received);
        var unreachable = new StatisticsPing("10.77.0.9", "nobody", 2);
        Assert.Equal(2, unreachable.Sent);
        Assert.Equal(0, unreachable.Received);
        Assert.Contains("損失 2", unreachable.ToString());
    }
}
