/*
 * Runs end-to-end checks that start the signaling relay as a separate dotnet process on a free
 * loopback port and run two RunPeerAsync peers in this process against it. Each Peer feeds
 * RunPeerAsync typed lines through a blocking ReadLine. It collects the peer's output in a locked
 * buffer that WaitFor polls with a regular expression. The constructor starts the relay and reads
 * its stdout for the listening address, which each test awaits first. One test drives a whole
 * session from connecting to quitting; the other checks that a signaling client keeps receiving
 * after its handler throws.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace RdpApp.Tests;

public class PeerSessionTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("rdp-peers-").FullName;
    private readonly string _cwd = Environment.CurrentDirectory;
    private readonly Process _server;
    /// <summary>
    /// Completed from the relay's stdout with the host:port it reports; port 0 lets the system
    /// choose a free port.
    /// </summary>
    private readonly TaskCompletionSource<string> _serverAddress = new();

    /// <summary>One RdpApp peer run as the start runs it: the test types its lines and reads what it prints.</summary>
    private sealed class Peer : TextReader
    {
        /// <summary>
        /// ReadLine blocks on Take until the test types a line, so the peer's input loop waits just
        /// as it would on the console.
        /// </summary>
        private readonly BlockingCollection<string> _typed = new();
        private readonly Printed _printed = new();
        public readonly Task<int> Exit;

        /// <summary>
        /// RunPeerAsync runs on a thread-pool task; Exit yields its exit code.
        /// </summary>
        public Peer(string signalingUrl, string peerId, bool offer) => Exit = Task.Run(() =>
            Program.RunPeerAsync(signalingUrl, peerId, offer, WebRtcSession.DefaultIceServers(), this, _printed));

        public override string? ReadLine() => _typed.Take();

        public void Type(string line) => _typed.Add(line);

        /// <summary>
        /// Polls every 20 ms for up to 20 seconds over everything printed so far. It returns the
        /// last group of the match: the capture for a pattern with one group, or the whole match
        /// for a pattern without groups.
        /// </summary>
        public async Task<string> WaitFor(string pattern)
        {
            for (var waited = Stopwatch.StartNew(); waited.Elapsed < TimeSpan.FromSeconds(20); await Task.Delay(20))
                if (Regex.Match(_printed.ToString(), pattern) is { Success: true } match) return match.Groups[^1].Value;
            throw new TimeoutException($"no '{pattern}' in:\n{_printed}");
        }
    }

    private sealed class Printed : TextWriter
    {
        private readonly StringBuilder _text = new();
        public override Encoding Encoding => Encoding.UTF8;
        /// <summary>
        /// Writes are locked because the peers print from several threads while WaitFor reads the
        /// text.
        /// </summary>
        public override void Write(char value) { lock (_text) _text.Append(value); }
        public override void WriteLine(string? value) { lock (_text) _text.AppendLine(value); }
        public override string ToString() { lock (_text) return _text.ToString(); }
    }

    public PeerSessionTests()
    {
        Environment.SetEnvironmentVariable("SELVIZA_BIND_ADDRESS", "127.0.0.1");
        // The current directory is process-wide, so Dispose restores it.
        Environment.CurrentDirectory = _dir; // an accepted file is saved into the current folder
        _server = Process.Start(new ProcessStartInfo("dotnet",
            [Path.Combine(AppContext.BaseDirectory, "SignalingServer.dll"), "--urls", "http://127.0.0.1:0"])
            { RedirectStandardOutput = true })!;
        _server.OutputDataReceived += (_, e) =>
        {
            if (Regex.Match(e.Data ?? "", @"Now listening on: http://(\S+)") is { Success: true } m) _serverAddress.TrySetResult(m.Groups[1].Value);
        };
        _server.BeginOutputReadLine();
    }

    public void Dispose()
    {
        // Kills the relay, then restores the working directory before the temporary folder is
        // deleted.
        _server.Kill();
        Environment.CurrentDirectory = _cwd;
        Directory.Delete(_dir, true);
    }

    [Fact]
    public async Task TwoPeersConnectExchangeTextAndAFileAndSeeTheClose()
    {
        var address = await _serverAddress.Task.WaitAsync(TimeSpan.FromSeconds(20));
        // The answerer must print its command list before the offerer starts, so its signaling
        // connection is already up when the offer arrives.
        var answerer = new Peer($"ws://{address}/?id=answerer", "offerer", false);
        await answerer.WaitFor("commands:");
        var offerer = new Peer($"ws://{address}/?id=offerer", "answerer", true);

        foreach (var peer in new[] { offerer, answerer })
            foreach (var channel in new[] { "Control", "Files", "Input" })
                await peer.WaitFor(channel + " channel open.");
        // Both sides must show the same code, eight digits in the form 1234-5678.
        var code = await offerer.WaitFor(@"Security code: (\d{4}-\d{4})");
        Assert.Equal(code, await answerer.WaitFor(@"Security code: (\d{4}-\d{4})"));

        offerer.Type("text hello on control");
        await answerer.WaitFor("control> hello on control");
        answerer.Type("input pointer 10 20");
        await offerer.WaitFor("input> pointer 10 20");

        var source = Path.Combine(Directory.CreateDirectory(Path.Combine(_dir, "from")).FullName, "picture.bin");
        File.WriteAllBytes(source, RandomNumberGenerator.GetBytes(200_000));
        offerer.Type("send " + source);
        // The y is the next line the answerer reads, so it answers the pending accept prompt
        // instead of running as a command.
        await answerer.WaitFor(@"Accept picture\.bin \(200000 bytes\)\? \[y/N\]");
        answerer.Type("y");
        // The file is saved under its bare name in the current directory, which the constructor
        // set to the temporary folder.
        await answerer.WaitFor(@"Received picture\.bin → picture\.bin \(verified\)\.");
        Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(Path.Combine(_dir, "picture.bin")));

        // After the offerer quits and exits with 0, the answerer must see the connection drop
        // before it quits too.
        offerer.Type("quit");
        Assert.Equal(0, await offerer.Exit);
        await answerer.WaitFor("Connection state: disconnected");
        answerer.Type("quit");
        Assert.Equal(0, await answerer.Exit);
    }

    [Fact]
    public async Task SignalingKeepsReceivingAfterAHandlerThrows()
    {
        var address = await _serverAddress.Task.WaitAsync(TimeSpan.FromSeconds(20));
        // Two bare signaling clients talk through the relay, with no peer sessions.
        await using SignalingClient receiver = new(), sender = new();
        var received = new BlockingCollection<int>();
        receiver.MessageReceived += message =>
        {
            received.Add(message["payload"]!["n"]!.GetValue<int>());
            // The first handler call throws; the second message must still arrive with n equal to
            // 2, and the client must still be connected.
            if (received.Count == 1) throw new InvalidOperationException("handler fault");
        };
        await receiver.ConnectAsync($"ws://{address}/?id=receiver");
        await sender.ConnectAsync($"ws://{address}/?id=sender");
        foreach (var n in new[] { 1, 2 }) await sender.SendAsync(new { type = "signal", target = "receiver", payload = new { n } });
        Assert.True(received.TryTake(out _, 20_000) && received.TryTake(out var second, 20_000) && second == 2);
        Assert.True(receiver.IsConnected);
    }
}
