/*
 * Checks two FileTransferManager instances wired straight to each other in memory, with no network
 * involved. Each manager sends through a Loopback that calls the other manager's OnChannelData at
 * once on the same call. The receiver's save prompt answers a fixed path in a temporary folder.
 * Each test can therefore check that folder for a saved file and the status lines both sides
 * logged, after a frame is altered, an offer is declined, a transfer is cancelled or a missing
 * file is sent.
 */
using System.Security.Cryptography;

namespace RdpApp.Tests;

public class FileTransferTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("rdp-ft-").FullName;
    private readonly List<string> _log = new();
    private readonly FileTransferManager _sender, _receiver;
    /// <summary>
    /// _toReceiver carries the sender's frames and _toSender carries the receiver's replies; each
    /// gets its Target once both managers exist.
    /// </summary>
    private readonly Loopback _toReceiver = new(), _toSender = new();

    /// <summary>Hands each frame to the other manager, as the files channel would, and may alter it on the way.</summary>
    private sealed class Loopback : IFileChannel
    {
        public FileTransferManager? Target;
        public Action<byte[]> OnTheWay = _ => { };
        public bool FileChannelReady => true;
        public ulong FileBufferedAmount => 0;
        public void SendFile(byte[] data)
        {
            // The frame is cloned so OnTheWay can alter it without changing the sender's array.
            var copy = (byte[])data.Clone();
            OnTheWay(copy);
            Target!.OnChannelData(copy);
        }
    }

    public FileTransferTests()
    {
        _sender = new FileTransferManager(_toReceiver) { Status = s => _log.Add("sender: " + s) };
        _receiver = new FileTransferManager(_toSender) { Status = s => _log.Add("receiver: " + s) };
        _toReceiver.Target = _receiver;
        _toSender.Target = _sender;
        // Every accepted file goes to saved.bin in the temporary folder, which the Saved pattern
        // matches.
        _receiver.ChooseSavePath = (name, size) => Path.Combine(_dir, "saved.bin");
    }

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Writes random content of the given size, 100,000 bytes by default, to source.bin.
    /// </summary>
    private string Source(int size = 100_000)
    {
        var path = Path.Combine(_dir, "source.bin");
        File.WriteAllBytes(path, RandomNumberGenerator.GetBytes(size));
        return path;
    }

    private string[] Saved => Directory.GetFiles(_dir, "saved*");

    [Fact]
    public async Task AcceptedFileArrivesWholeAndVerified()
    {
        var source = Source();
        await _sender.SendFileAsync(source);
        Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(Path.Combine(_dir, "saved.bin")));
        Assert.Contains(_log, l => l.StartsWith("receiver: Received") && l.EndsWith("(verified)."));
    }

    [Fact]
    public async Task DeclinedOfferWritesNothing()
    {
        _receiver.ChooseSavePath = (name, size) => null!;
        await _sender.SendFileAsync(Source());
        Assert.Empty(Saved);
        Assert.Contains("sender: Transfer of source.bin was declined or timed out.", _log);
    }

    [Fact]
    public async Task CorruptedChunkIsDiscarded()
    {
        // Flips every bit of the last byte in each frame whose first byte is 19.
        _toReceiver.OnTheWay = frame => { if (frame[0] == 19) frame[^1] ^= 0xFF; };
        await _sender.SendFileAsync(Source());
        Assert.Empty(Saved);
        Assert.Contains(_log, l => l.StartsWith("receiver: Integrity check FAILED"));
    }

    [Fact]
    public async Task CancelFromReceiverStopsSenderAndLeavesNoPartFile()
    {
        // Cancels once the receiver reports 32,768 bytes or more, well before all 1,000,000 bytes
        // have arrived.
        _receiver.Progress = (done, total, sending) => { if (done >= 32 * 1024) _receiver.CancelActive(); };
        await _sender.SendFileAsync(Source(1_000_000));
        Assert.Empty(Saved);
        Assert.Contains("sender: Transfer cancelled by the other side.", _log);
        Assert.Contains("sender: Cancelled sending source.bin.", _log);
        Assert.DoesNotContain(_log, l => l.StartsWith("sender: Sent"));
    }

    [Fact]
    public async Task MissingFileIsReported()
    {
        await _sender.SendFileAsync(Path.Combine(_dir, "absent.bin"));
        // The log must hold exactly this one line, so neither side reports anything else.
        Assert.Equal(new[] { "sender: File not found." }, _log);
    }

    [Fact]
    public async Task SelfTestPasses()
    {
        var (pass, log) = await FileTransferSelfTest.RunAsync();
        Assert.True(pass, log);
    }
}
