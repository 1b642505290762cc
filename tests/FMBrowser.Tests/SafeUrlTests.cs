/*
 * Tests pin down SafeUrl. Unless local addresses are allowed, TryWeb takes only absolute http or
 * https addresses and refuses local names and the loopback, private, shared, link-local,
 * unspecified and multicast ranges, in IPv4, IPv6 and IPv4-mapped form. LeadsInsideAsync resolves
 * a host to judge it, and Handler refuses a loopback connection.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using FMBrowser.Services;

namespace FMBrowser.Tests;

/// <summary>The gate on addresses from outside: scheme, address, and where a connection lands.</summary>
public sealed class SafeUrlTests
{
    [Theory]
    [InlineData("https://radio.example/live.mp3", false, true)]
    [InlineData("ftp://radio.example/live.mp3", false, false)]
    [InlineData("javascript:alert(1)", false, false)]
    [InlineData("/live.mp3", true, false)]
    [InlineData("  ", true, false)]
    [InlineData(null, true, false)]
    [InlineData("http://127.0.0.1:8000/", false, false)]
    [InlineData("http://127.0.0.1:8000/", true, true)]
    [InlineData("http://localhost/", false, false)]
    [InlineData("http://api.localhost./", false, false)]
    [InlineData("http://nas.local/", false, false)]
    [InlineData("http://10.1.2.3/", false, false)]
    [InlineData("http://172.20.0.1/", false, false)]
    [InlineData("http://172.32.0.1/", false, true)]        // just past 172.16/12
    [InlineData("http://192.168.1.1/", false, false)]
    [InlineData("http://100.64.0.1/", false, false)]
    [InlineData("http://169.254.169.254/", false, false)]
    [InlineData("http://0.0.0.0/", false, false)]
    [InlineData("http://224.0.0.1/", false, false)]
    [InlineData("http://[::1]/", false, false)]
    [InlineData("http://[::]/", false, false)]
    [InlineData("http://[fe80::1]/", false, false)]
    [InlineData("http://[fd00::1]/", false, false)]
    [InlineData("http://[ff02::1]/", false, false)]
    [InlineData("http://[::ffff:192.168.0.1]/", false, false)]
    public void TryWebTakesOnlyWebAddressesOutsideUnlessLocalIsAllowed(string? text, bool allowLocal, bool taken)
    {
        Assert.Equal(taken, SafeUrl.TryWeb(text, out var uri, allowLocal));
        // When an address is taken, the out value equals that address parsed as written.
        if (taken)
            Assert.Equal(new Uri(text!), uri);
    }

    /// <summary>
    /// An IPv4-mapped private address counts as inside, and a .invalid name, which never resolves,
    /// answers false rather than throwing.
    /// </summary>
    [Theory]
    [InlineData("127.0.0.1", true)]
    [InlineData("::ffff:10.0.0.1", true)]
    [InlineData("localhost", true)]
    [InlineData("no-such-host.invalid", false)]   // a name that lands nowhere leads nowhere inside
    public async Task LeadsInsideJudgesWhereAHostLands(string host, bool inside)
    {
        Assert.Equal(inside, await SafeUrl.LeadsInsideAsync(host, CancellationToken.None));
    }

    [Fact]
    public async Task HandlerRefusesALoopbackConnection()
    {
        // Port 0 lets the system pick a free port, which is read back from the endpoint below.
        var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        try
        {
            var address = new Uri($"http://127.0.0.1:{((IPEndPoint)server.LocalEndpoint).Port}/");
            using var client = new HttpClient(SafeUrl.Handler(false));
            await Assert.ThrowsAsync<HttpRequestException>(() => client.GetAsync(address));
            // Refused before connecting: the listener was never called.
            Assert.False(server.Pending());
        }
        finally
        {
            // The listener is stopped in finally so that its port is released even when an
            // assertion fails.
            server.Stop();
        }
    }
}
