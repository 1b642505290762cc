using System.Net;
using System.Net.Http;
using System.Net.Sockets;

namespace FMBrowser.Services;

/// <summary>
/// The gate every address from outside passes before anything connects to it: plain http or https,
/// and nowhere inside this machine or its network unless the address is the user's own.
/// </summary>
internal static class SafeUrl
{
    /// <summary>What a refused address leaves in the out parameter: nothing that can be fetched.</summary>
    private static readonly Uri Blank = new("about:blank");

    /// <summary>
    /// Whether <paramref name="text"/> is an absolute http or https address that may be reached.
    /// A host that is an address inside the network (loopback, private, link-local, and the like)
    /// or a name that means this machine or the LAN ("localhost", "printer.local") is refused unless
    /// <paramref name="allowLocal"/>. Any other name passes here: where it lands is judged when it is
    /// looked up, by <see cref="Handler"/> and <see cref="LeadsInsideAsync"/>.
    /// </summary>
    /// <remarks>On false <paramref name="uri"/> is a blank placeholder, never an address to use.</remarks>
    public static bool TryWeb(string? text, out Uri uri, bool allowLocal)
    {
        uri = Blank;
        if (string.IsNullOrWhiteSpace(text)
            || !Uri.TryCreate(text, UriKind.Absolute, out var parsed)
            || parsed.Scheme is not ("http" or "https")
            || parsed.Host.Length == 0)
            return false;
        if (!allowLocal && NamesInside(parsed.DnsSafeHost))
            return false;
        uri = parsed;
        return true;
    }

    /// <summary>
    /// A handler that looks every host up itself and refuses to connect where an answer is inside
    /// the network (unless <paramref name="allowLocal"/>), so a name that passed
    /// <see cref="TryWeb"/> but resolves to 192.168.1.1 is caught at the connection, redirects included.
    /// </summary>
    public static SocketsHttpHandler Handler(bool allowLocal) => new()
    {
        // VLC plays streams directly, and through a proxy the address judged would be the proxy's.
        UseProxy = false,
        ConnectCallback = async (context, cancel) =>
        {
            var host = context.DnsEndPoint.Host;
            IPAddress[] addresses = IPAddress.TryParse(host, out var literal)
                ? [literal]
                : await Dns.GetHostAddressesAsync(host, cancel).ConfigureAwait(false);
            if (!allowLocal && (NamesInside(host) || addresses.Any(IsInside)))
                throw new HttpRequestException($"Refused a connection to {host}: it leads inside this network");

            var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
            try
            {
                await socket.ConnectAsync(addresses, context.DnsEndPoint.Port, cancel).ConfigureAwait(false);
                return new NetworkStream(socket, ownsSocket: true);
            }
            catch
            {
                socket.Dispose();   // a socket that never connected is not handed on
                throw;
            }
        },
    };

    /// <summary>
    /// Whether <paramref name="host"/> leads inside the network: an address literal is judged as it
    /// stands, a name by every address it resolves to. A name that does not resolve leads nowhere,
    /// so it does not lead inside.
    /// </summary>
    public static async Task<bool> LeadsInsideAsync(string host, CancellationToken cancel)
    {
        if (NamesInside(host))
            return true;
        if (IPAddress.TryParse(host, out _))
            return false;
        try
        {
            var addresses = await Dns.GetHostAddressesAsync(host, cancel).ConfigureAwait(false);
            return addresses.Any(IsInside);
        }
        catch (SocketException)
        {
            return false;   // no such host: whatever connects to it fails on its own
        }
    }

    /// <summary>
    /// Whether a host, as written, is inside: an address literal inside the network, or a name kept
    /// for this machine or the LAN. "localhost.", "api.localhost" and "nas.local" are inside;
    /// "example.com" is not, whatever it resolves to.
    /// </summary>
    private static bool NamesInside(string host)
    {
        if (IPAddress.TryParse(host, out var address))
            return IsInside(address);
        var name = host.TrimEnd('.');
        return name.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            || name.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase)
            || name.EndsWith(".local", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Whether an address belongs to this machine or its network rather than the internet.
    /// An IPv4 address written as IPv6 (::ffff:10.0.0.1) is judged as the IPv4 one.
    /// </summary>
    private static bool IsInside(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6)
            address = address.MapToIPv4();
        if (address.AddressFamily == AddressFamily.InterNetwork)
        {
            var b = address.GetAddressBytes();
            return b[0] is 0 or 10 or 127                  // "this network", private, loopback
                || b[0] == 172 && b[1] is >= 16 and <= 31  // private 172.16/12
                || b[0] == 192 && b[1] == 168              // private 192.168/16
                || b[0] == 100 && b[1] is >= 64 and <= 127 // carrier-grade NAT 100.64/10
                || b[0] == 169 && b[1] == 254              // link-local
                || b[0] >= 224;                            // multicast, reserved and broadcast
        }
        // Without its scope: ::1%1 is still loopback, though it does not equal IPv6Loopback.
        var bare = new IPAddress(address.GetAddressBytes());
        return IPAddress.IsLoopback(bare)
            || bare.Equals(IPAddress.IPv6Any)
            || bare.IsIPv6LinkLocal
            || bare.IsIPv6SiteLocal
            || bare.IsIPv6UniqueLocal
            || bare.IsIPv6Multicast;
    }
}
