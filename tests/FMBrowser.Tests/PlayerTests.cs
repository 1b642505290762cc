using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using FMBrowser.Services;

namespace FMBrowser.Tests;

/// <summary>The player, through LibVLC, on a WAV stream served by the test on loopback.</summary>
public sealed class PlayerTests
{
    /// <summary>Long enough to still be playing when it is stopped.</summary>
    private static readonly byte[] Wav = WavAnswer(seconds: 10);
    // With no SynchronizationContext in a test, events arrive on the thread pool, so they are awaited.
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(8);

    [Fact]
    public async Task AnOwnStationPlaysAndStops()
    {
        using var server = new Server(Wav);
        using var player = new RadioPlayer();
        var playing = Reaches(player, PlayerState.Playing, PlayerState.Failed);
        await player.PlayAsync(server.Address, allowLocal: true);
        Assert.Equal(PlayerState.Playing, await playing.WaitAsync(Patience));
        var stopped = Reaches(player, PlayerState.Stopped);
        await player.StopAsync().WaitAsync(Patience);
        Assert.Equal(PlayerState.Stopped, await stopped.WaitAsync(Patience));
    }

    [Fact]
    public async Task AnAddressInsideTheNetworkFailsUnlessItIsTheUsersOwn()
    {
        using var server = new Server(Wav);
        using var player = new RadioPlayer();
        var failed = Reaches(player, PlayerState.Failed, PlayerState.Connecting);
        await player.PlayAsync(server.Address, allowLocal: false);
        Assert.Equal(PlayerState.Failed, await failed.WaitAsync(Patience));
        Assert.Empty(server.Firsts);
    }

    [Fact]
    public async Task AFailingHttpStreamIsTriedOverHttpsBeforeItFails()
    {
        // Nothing here is a stream: plain requests get a 404, and the https retry no TLS answer.
        using var server = new Server(Encoding.ASCII.GetBytes("HTTP/1.0 404 Not Found\r\n\r\n"));
        using var player = new RadioPlayer();
        var failed = Reaches(player, PlayerState.Failed, PlayerState.Playing);
        await player.PlayAsync(server.Address, allowLocal: true);
        Assert.Equal(PlayerState.Failed, await failed.WaitAsync(TimeSpan.FromSeconds(15)));
        Assert.Contains((byte)0x16, server.Firsts);
    }

    [Fact]
    public async Task APlaylistPlaysItsNextEntryWhenTheFirstEnds()
    {
        using var server = new LoopbackServer();
        server.Paths["/one.wav"] = WavAnswer(seconds: 1);
        server.Paths["/two.wav"] = Wav;
        server.Paths["/list.m3u"] = LoopbackServer.Response("200 OK", "Content-Type: audio/x-mpegurl",
            Encoding.ASCII.GetBytes($"{server.At("/one.wav")}\n{server.At("/two.wav")}\n"));
        using var player = new RadioPlayer();
        var ended = Reaches(player, PlayerState.Ended, PlayerState.Failed);
        await player.PlayAsync(server.At("/list.m3u").AbsoluteUri, allowLocal: true);
        for (var wait = 0; wait < 100 && !ended.IsCompleted && !server.Requests.Contains("/two.wav"); wait++)
        {
            await Task.Delay(100);
        }
        Assert.Contains("/two.wav", server.Requests);
    }

    /// <summary>The first of <paramref name="states"/> the player reports.</summary>
    private static Task<PlayerState> Reaches(RadioPlayer player, params PlayerState[] states)
    {
        var seen = new TaskCompletionSource<PlayerState>(TaskCreationOptions.RunContinuationsAsynchronously);
        player.StateChanged += (state, _) => { if (states.Contains(state)) { seen.TrySetResult(state); } };
        return seen.Task;
    }

    /// <summary>An http answer carrying a mono 8 kHz 8-bit PCM WAV of silence (128 is unsigned 8-bit's middle).</summary>
    private static byte[] WavAnswer(int seconds)
    {
        const int Rate = 8000;
        var size = Rate * seconds;
        using var wav = new MemoryStream();
        using var w = new BinaryWriter(wav);
        w.Write(Encoding.ASCII.GetBytes($"HTTP/1.0 200 OK\r\nContent-Type: audio/wav\r\nContent-Length: {44 + size}\r\n\r\n"));
        w.Write("RIFF"u8); w.Write(36 + size); w.Write("WAVEfmt "u8); w.Write(16);
        w.Write((short)1); w.Write((short)1); w.Write(Rate); w.Write(Rate); w.Write((short)1); w.Write((short)8);
        w.Write("data"u8); w.Write(size); w.Write(Enumerable.Repeat((byte)128, size).ToArray());
        return wav.ToArray();
    }

    /// <summary>A loopback server that answers every connection, each on its own task, with the same bytes.</summary>
    private sealed class Server : IDisposable
    {
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);

        public Server(byte[] answer)
        {
            _listener.Start();
            _ = Task.Run(async () =>
            {
                try
                {
                    while (true)
                    {
                        _ = Answer(await _listener.AcceptSocketAsync(), answer);
                    }
                }
                catch (Exception e) when (e is SocketException or ObjectDisposedException)
                {
                    // Stopped.
                }
            });
        }

        /// <summary>The first byte of every connection: 'G' for a GET, 0x16 for a TLS hello (https).</summary>
        public ConcurrentQueue<byte> Firsts { get; } = new();

        public string Address => $"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}/live.wav";

        private async Task Answer(Socket socket, byte[] answer)
        {
            using var stream = new NetworkStream(socket, ownsSocket: true);
            try
            {
                var first = new byte[1];
                await stream.ReadExactlyAsync(first);
                Firsts.Enqueue(first[0]);
                // A TLS hello gets no answer; a request is read to its blank line, then answered.
                if (first[0] != 0x16)
                {
                    using var reader = new StreamReader(stream, Encoding.ASCII, leaveOpen: true);
                    while (await reader.ReadLineAsync() is { Length: > 0 }) { }
                    await stream.WriteAsync(answer);
                }
            }
            catch (Exception e) when (e is IOException or EndOfStreamException)
            {
                // The player hung up first, as it does on Stop.
            }
        }

        public void Dispose() => _listener.Stop();
    }
}
