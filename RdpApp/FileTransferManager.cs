/*
 * Sends and receives single files over an IFileChannel using one-byte message types, JSON bodies
 * for control messages and a binary header for data chunks. SendFileAsync hashes the file, sends
 * an offer, waits for the peer's reply through _acceptTcs, then streams chunks on a pool thread
 * while the channel's buffered amount stays under a limit. OnChannelData dispatches every incoming
 * message: an offer opens a ".part" file, chunks are written at their offsets, and DONE checks the
 * SHA-256 before renaming. _cancelOut and the _in* fields are shared between the send loop, the
 * receive handlers and CancelActive.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace RdpApp
{
    /// <summary>
    /// File transfer over a file data channel (IFileChannel).
    ///
    /// Messages:
    ///   [16] OFFER   {id, name, size, sha256}
    ///   [17] ACCEPT  {id}
    ///   [18] REJECT  {id, reason}
    ///   [19] CHUNK   {byte type, int32 id, int64 offset, byte[] data}   (binary)
    ///   [20] DONE    {id}
    ///   [21] CANCEL  {id, reason}
    /// Each message is well under the 256 KiB limit; chunks are 16 KiB and we
    /// check FileBufferedAmount to provide back-pressure.
    /// </summary>
    internal sealed class FileTransferManager
    {
        /// <summary>
        /// The type is always byte 0 of a message; OFFER, ACCEPT, REJECT, DONE and CANCEL carry
        /// UTF-8 JSON after it, and CHUNK carries the binary header.
        /// </summary>
        private const byte OFFER = 16, ACCEPT = 17, REJECT = 18, CHUNK = 19, DONE = 20, CANCEL = 21;
        /// <summary>
        /// A full chunk frame is 1 + 4 + 8 + 16384 = 16397 bytes.
        /// </summary>
        private const int ChunkSize = 16 * 1024;          // 16 KiB (<< 256 KiB)
        /// <summary>
        /// The send loop pauses while the channel reports more than 2,097,152 bytes buffered.
        /// </summary>
        private const ulong MaxBuffered = 2UL * 1024 * 1024; // 2 MiB back-pressure

        private readonly IFileChannel _session;
        public Func<string, long, string> ChooseSavePath;   // (fileName, size)-> path (null/empty = decline)
        public Action<string> Status;                       // human status/history text
        public Action<long, long, bool> Progress;           // (done, total, isSending)
        public Action Finished;                             // reset UI after done/cancel
        /// <summary>
        /// A new source is made for each send; ACCEPT, REJECT and CancelActive complete it, and
        /// with TrySetResult only the first result counts.
        /// </summary>
        private TaskCompletionSource<bool> _acceptTcs;
        private int _outId;
        /// <summary>
        /// Volatile because CancelActive and HandleCancel set it while the send loop reads it on a
        /// pool thread.
        /// </summary>
        private volatile bool _cancelOut;
        // incoming
        private FileStream _inStream;
        /// <summary>
        /// An open incoming transfer is marked by _inStream being non-null; ResetIncoming clears
        /// these fields.
        /// </summary>
        private string _inPartPath, _inFinalPath, _inName, _inSha;
        private long _inSize, _inReceived;
        private int _inId;

        public FileTransferManager(IFileChannel session) { _session = session; }

        public async Task SendFileAsync(string path)
        {
            if (!_session.FileChannelReady) { Status?.Invoke("File channel not ready yet."); return; }
            var info = new FileInfo(path);
            if (!info.Exists) { Status?.Invoke("File not found."); return; }
            // The receiver echoes this id and matches incoming chunks against it.
            int id = Environment.TickCount;
            _outId = id; _cancelOut = false;
            Status?.Invoke($"Preparing {info.Name} ({Human(info.Length)})…");
            string sha = await Task.Run(() => Sha256OfFile(path));
            // The source exists before the offer goes out, so an ACCEPT delivered synchronously
            // during SendJson, as over a loopback, is not lost; RunContinuationsAsynchronously
            // keeps the rest of this method off the thread that delivers the reply.
            _acceptTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            SendJson(OFFER, new { id, name = info.Name, size = info.Length, sha256 = sha });
            Status?.Invoke("Waiting for the other side to accept " + info.Name + "…");
            // The wait lasts up to 120,000 ms; if Task.Delay finishes first, the send timed out.
            var done = await Task.WhenAny(_acceptTcs.Task, Task.Delay(120_000));
            // A false result comes from REJECT or CancelActive; only ACCEPT sets true.
            if (done != _acceptTcs.Task || !_acceptTcs.Task.Result)
            {
                // A timeout or a cancel is sent on, so a receiver that accepts late drops its file.
                if (done != _acceptTcs.Task || _cancelOut) SendJson(CANCEL, new { id, reason = "cancelled by sender" });
                Status?.Invoke("Transfer of " + info.Name + " was declined or timed out.");
                Finished?.Invoke(); return;
            }
            bool cancelled = false;
            // `cancelled` is written inside the pool-thread lambda and read after it is awaited.
            await Task.Run(async () =>
            {
                byte[] buf = new byte[ChunkSize];
                long offset = 0;
                using var fs = File.OpenRead(path);
                int read;
                while ((read = fs.Read(buf, 0, buf.Length)) > 0)
                {
                    if (_cancelOut) { cancelled = true; break; }
                    while (_session.FileBufferedAmount > MaxBuffered && !_cancelOut) await Task.Delay(5);
                    // Checked again because the wait loop also exits on cancel; the chunk already
                    // read is then dropped.
                    if (_cancelOut) { cancelled = true; break; }
                    // Layout: byte 0 type, bytes 1–4 id, 5–12 offset, 13 on data; a 102,400-byte
                    // file ends with a 4096-byte chunk at offset 98304 in a 4109-byte frame.
                    var msg = new byte[1 + 4 + 8 + read];
                    msg[0] = CHUNK;
                    // BitConverter uses host byte order, and HandleChunk reads the fields with the
                    // matching calls.
                    BitConverter.GetBytes(id).CopyTo(msg, 1);
                    BitConverter.GetBytes(offset).CopyTo(msg, 5);
                    Buffer.BlockCopy(buf, 0, msg, 13, read);
                    _session.SendFile(msg);
                    offset += read;
                    Progress?.Invoke(offset, info.Length, true);
                }
                // CANCEL replaces DONE so the receiver deletes its partial file instead of hashing
                // it.
                if (cancelled) { SendJson(CANCEL, new { id, reason = "cancelled by sender" }); return; }
                SendJson(DONE, new { id });
            });
            Status?.Invoke(cancelled ? "Cancelled sending " + info.Name + "." : $"Sent {info.Name} ({Human(info.Length)}).");
            Finished?.Invoke();
        }

        /// <summary>
        /// Stops both directions: the send loop and any pending accept wait, plus an open incoming
        /// file, whose peer is told and whose ".part" is deleted; errors there are swallowed so
        /// Finished still runs.
        /// </summary>
        public void CancelActive()
        {
            _cancelOut = true;
            _acceptTcs?.TrySetResult(false);
            if (_inStream != null)
            {
                try { SendJson(CANCEL, new { id = _inId, reason = "cancelled by receiver" }); } catch { }
                try { _inStream.Dispose(); if (_inPartPath != null && File.Exists(_inPartPath)) File.Delete(_inPartPath); } catch { }
                ResetIncoming();
            }
            Finished?.Invoke();
        }

        public void OnChannelData(byte[] data)
        {
            // Empty messages are ignored; unknown type bytes fall through the switch.
            if (data.Length < 1) return;
            try
            {
                // Exceptions from any handler, including the one HandleOffer rethrows, end up as
                // Status text.
                switch (data[0])
                {
                    case OFFER: HandleOffer(ReadJson(data)); break;
                    // With no send waiting, _acceptTcs is null or already completed, so replies
                    // have no effect.
                    case ACCEPT: _acceptTcs?.TrySetResult(true); break;
                    case REJECT: _acceptTcs?.TrySetResult(false); break;
                    case CHUNK: HandleChunk(data); break;
                    case DONE: HandleDone(); break;
                    case CANCEL: HandleCancel(ReadJson(data)); break;
                }
            }
            catch (Exception ex) { Status?.Invoke("File transfer error: " + ex.Message); }
        }

        private void HandleOffer(JsonElement j)
        {
            // A new offer replaces an incoming transfer still open; its partial file is dropped.
            try { _inStream?.Dispose(); if (_inPartPath != null && File.Exists(_inPartPath)) File.Delete(_inPartPath); } catch { }
            _inId = j.GetProperty("id").GetInt32();
            _inName = j.GetProperty("name").GetString();
            _inSize = j.GetProperty("size").GetInt64();
            _inSha = j.GetProperty("sha256").GetString();
            // If the offer's name is null, "received.bin" is offered to the save-path callback.
            string dst = ChooseSavePath?.Invoke(_inName ?? "received.bin", _inSize);
            if (string.IsNullOrEmpty(dst))
            {
                SendJson(REJECT, new { id = _inId, reason = "declined" });
                Status?.Invoke("Declined incoming file " + _inName + ".");
                ResetIncoming(); return;
            }
            _inFinalPath = dst;
            // Data goes to the ".part" file, and HandleDone renames it only after the hash
            // matches.
            _inPartPath = dst + ".part";
            _inReceived = 0;
            // A save location that cannot be opened declines the offer, so the sender stops waiting.
            try { _inStream = new FileStream(_inPartPath, FileMode.Create, FileAccess.Write, FileShare.None); }
            catch { SendJson(REJECT, new { id = _inId, reason = "cannot save" }); ResetIncoming(); throw; }
            SendJson(ACCEPT, new { id = _inId });
            Status?.Invoke($"Receiving {_inName} ({Human(_inSize)})…");
        }

        /// <summary>
        /// Drops a chunk if no transfer is open, the header is short, the id differs or the data
        /// would pass the declared size; with a size of 102400 and n = 4096, the highest offset
        /// accepted is 98304. Each write seeks to its offset, so arrival order does not matter.
        /// </summary>
        private void HandleChunk(byte[] data)
        {
            if (_inStream == null || data.Length < 13) return;
            if (BitConverter.ToInt32(data, 1) != _inId) return;
            long offset = BitConverter.ToInt64(data, 5);
            int n = data.Length - 13;
            if (offset < 0 || offset > _inSize - n) return;
            _inStream.Seek(offset, SeekOrigin.Begin);
            _inStream.Write(data, 13, n);
            _inReceived += n;
            Progress?.Invoke(_inReceived, _inSize, false);
        }

        /// <summary>
        /// The stream is closed before hashing because Sha256OfFile reopens the file for reading;
        /// the comparison ignores case, so lower-case hex from the peer also matches.
        /// </summary>
        private void HandleDone()
        {
            if (_inStream == null) return;
            _inStream.Flush(); _inStream.Dispose();
            _inStream = null;
            string actual = Sha256OfFile(_inPartPath);
            if (!string.Equals(actual, _inSha, StringComparison.OrdinalIgnoreCase))
            {
                try { File.Delete(_inPartPath); } catch { }
                Status?.Invoke("Integrity check FAILED for " + _inName + " — file discarded.");
                ResetIncoming(); Finished?.Invoke(); return;
            }
            try
            {
                // Two-argument File.Move throws when the target exists, so any existing file is
                // deleted first; if the move fails, only a status is reported.
                if (File.Exists(_inFinalPath)) File.Delete(_inFinalPath);
                File.Move(_inPartPath, _inFinalPath);
                Status?.Invoke($"Received {_inName} → {_inFinalPath} (verified).");
            }
            catch (Exception ex) { Status?.Invoke("Saved copy failed: " + ex.Message); }
            ResetIncoming(); Finished?.Invoke();
        }

        /// <summary>
        /// Also sets _cancelOut, so a CANCEL from the peer stops this side's send loop too.
        /// </summary>
        private void HandleCancel(JsonElement j)
        {
            Status?.Invoke("Transfer cancelled by the other side.");
            _cancelOut = true;
            try { _inStream?.Dispose(); if (_inPartPath != null && File.Exists(_inPartPath)) File.Delete(_inPartPath); } catch { }
            ResetIncoming(); Finished?.Invoke();
        }

        /// <summary>
        /// The stream is not disposed here, so callers dispose it first; _inId is left as it is.
        /// </summary>
        private void ResetIncoming()
        {
            _inStream = null; _inPartPath = _inFinalPath = _inName = _inSha = null; _inSize = _inReceived = 0;
        }

        /// <summary>
        /// Anonymous-type property names become the JSON keys (id, name, size, sha256), which
        /// HandleOffer reads with GetProperty.
        /// </summary>
        private void SendJson(byte type, object payload)
        {
            var body = JsonSerializer.Serialize(payload);
            var bytes = Encoding.UTF8.GetBytes(body);
            var msg = new byte[1 + bytes.Length];
            msg[0] = type; Buffer.BlockCopy(bytes, 0, msg, 1, bytes.Length);
            _session.SendFile(msg);
        }

        /// <summary>
        /// Skips the type byte and parses the rest as JSON.
        /// </summary>
        private static JsonElement ReadJson(byte[] data)
        {
            var str = Encoding.UTF8.GetString(data, 1, data.Length - 1);
            return JsonDocument.Parse(str).RootElement;
        }

        /// <summary>
        /// Returns 64 upper-case hex characters.
        /// </summary>
        private static string Sha256OfFile(string path)
        {
            using var h = SHA256.Create();
            using var fs = File.OpenRead(path);
            return Convert.ToHexString(h.ComputeHash(fs));
        }
        /// <summary>
        /// Divides by 1024 until under 1024 or at GB: 1536 gives "1.5 KB", 1023 gives "1023 B", and
        /// the format keeps at most one decimal.
        /// </summary>
        private static string Human(long bytes)
        {
            string[] u = { "B", "KB", "MB", "GB" }; double v = bytes; int i = 0;
            while (v >= 1024 && i < u.Length - 1) { v /= 1024; i++; }
            return $"{v:0.#} {u[i]}";
        }
    }
}
