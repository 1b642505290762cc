using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace FMBrowser.Tests;

/// <summary>
/// A loopback server that answers each request, one at a time, with the bytes for its path — from
/// the answer given, or else those set in Paths (404 for any other) — and notes the paths asked for
/// in order.
/// </summary>
internal sealed class LoopbackServer : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);

    public Dictionary<string, byte[]> Paths { get; } = [];

    public ConcurrentQueue<string> Requests { get; } = [];

    public LoopbackServer(Func<string, byte[]>? answer = null)
    {
        answer ??= path => Paths.TryGetValue(path, out var set) ? set : Response("404 Not Found", "Content-Length: 0", []);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            try
            {
                while (true)
                {
                    using var client = await _listener.AcceptTcpClientAsync();
                    var stream = client.GetStream();
                    using var reader = new StreamReader(stream, Encoding.ASCII, leaveOpen: true);
                    var path = (await reader.ReadLineAsync())?.Split(' ')[1] ?? "/";
                    while (await reader.ReadLineAsync() is { Length: > 0 }) { }
                    Requests.Enqueue(path);
                    await stream.WriteAsync(answer(path));
                }
            }
            catch (Exception e) when (e is SocketException or ObjectDisposedException or IOException)
            {
                // Stopped, or the reader hung up first.
            }
        });
    }

    public Uri At(string path) => new($"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}{path}");

    public void Dispose() => _listener.Stop();

    /// <summary>An HTTP/1.0 answer: the status, one or more header lines, and the body.</summary>
    public static byte[] Response(string status, string header, byte[] body) =>
        [.. Encoding.ASCII.GetBytes($"HTTP/1.0 {status}\r\n{header}\r\n\r\n"), .. body];
}
