/*
 * Runs FileTransferManager end to end in one process: two managers are joined by Loopback channels
 * that deliver each message synchronously and record the largest message against a size cap.
 * RunAsync first checks that a frame above the cap is refused, then sends random files of four
 * sizes. For each file it compares size and SHA-256 and checks the cap, then returns a pass flag
 * and a text log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace RdpApp
{
    /// <summary>
    /// In-process loopback test for the chunking/back-pressure/message-size logic
    /// in FileTransferManager — two managers wired send-to-receive, no network.
    /// </summary>
    internal static class FileTransferSelfTest
    {
        // The data-channel message cap FileTransferManager must stay under.
        private const int MaxMessage = 262144;

        /// <summary>
        /// Delivery to Target is synchronous, so offer, accept, chunks, DONE, hash check and rename
        /// all finish inside the sender's SendFileAsync call.
        /// </summary>
        private sealed class Loopback : IFileChannel
        {
            public FileTransferManager Target;
            /// <summary>
            /// The largest frame seen in this direction.
            /// </summary>
            public int MaxObserved;
            public bool TooBig;
            public bool FileChannelReady => true;
            /// <summary>
            /// Always zero, so the sender's back-pressure loop never waits.
            /// </summary>
            public ulong FileBufferedAmount => 0;
            public void SendFile(byte[] data)
            {
                if (data.Length > MaxObserved) MaxObserved = data.Length;
                // Too-large messages throw before delivery; TooBig keeps the record even if a
                // caller catches the exception.
                if (data.Length > MaxMessage)
                {
                    TooBig = true;
                    throw new InvalidOperationException(
                        $"message {data.Length} exceeds data-channel max {MaxMessage}");
                }
                // The receiver gets its own array rather than the sender's.
                var copy = new byte[data.Length];
                Buffer.BlockCopy(data, 0, copy, 0, data.Length);
                Target.OnChannelData(copy);
            }
        }

        private static void CreateRandomFile(string path, long bytes)
        {
            // A fixed seed gives the same bytes on every run; 102,400 bytes are written as 65536
            // and then 36864.
            var rnd = new Random(0xC0FFEE);
            byte[] buf = new byte[64 * 1024];
            using var fs = File.Create(path);
            long left = bytes;
            while (left > 0)
            {
                int n = (int)Math.Min(buf.Length, left);
                rnd.NextBytes(buf);
                fs.Write(buf, 0, n);
                left -= n;
            }
        }

        private static string Sha256(string path)
        {
            using var h = SHA256.Create();
            using var fs = File.OpenRead(path);
            return Convert.ToHexString(h.ComputeHash(fs));
        }

        /// <summary>
        /// Ignores missing files and deletion errors so cleanup never fails a run.
        /// </summary>
        private static void TryDelete(string p) { try { if (File.Exists(p)) File.Delete(p); } catch { } }

        /// <summary>Runs the transfer of each test size through the reference logic, with the OLD 256 KiB
        /// frame shown to be rejected once as a control. Returns (pass, human-readable log).</summary>
        public static async Task<(bool Pass, string Log)> RunAsync()
        {
            var sb = new StringBuilder();
            sb.AppendLine($"Selviza Connect — file-transfer self-test   (data-channel message cap = {MaxMessage} bytes)");
            sb.AppendLine(new string('-', 72));

            // A chunk frame carrying a full cap-sized payload: 13 + 262144 = 262157 bytes. The
            // Loopback has no Target, but it throws on size before delivering.
            int oldFrame = 1 + 4 + 8 + MaxMessage; // old 256 KiB chunk frame size
            // 13 + 16384 = 16397 bytes, well under the cap.
            int newFrame = 1 + 4 + 8 + 16384; // new 16 KiB chunk frame size
            bool oldRejected;
            {
                var control = new Loopback();
                try { control.SendFile(new byte[oldFrame]); oldRejected = false; }
                catch { oldRejected = true; }
            }
            sb.AppendLine($"cap check: old 256 KiB frame = {oldFrame} B -> {(oldRejected ? "REJECTED (would fail)" : "accepted?!")};  " +
                          $"new 16 KiB frame = {newFrame} B -> {(newFrame <= MaxMessage ? "OK" : "OVER")}");
            sb.AppendLine(new string('-', 72));

            // At 16 KiB per chunk, the 100 MiB case sends 6400 chunks.
            var sizes = new[] { ("100KB", 100L * 1024), ("1MB", 1024L * 1024), ("10MB", 10L * 1024 * 1024), ("100MB", 100L * 1024 * 1024) };
            string dir = Path.Combine(Path.GetTempPath(), "selviza-ft-selftest");
            Directory.CreateDirectory(dir);
            // Starts from the control result, so an accepted oversized frame fails the whole run.
            bool allPass = oldRejected;
            int maxMsg = 0;
            foreach (var (label, size) in sizes)
            {
                string src = Path.Combine(dir, "src_" + label + ".bin");
                string dst = Path.Combine(dir, "dst_" + label + ".bin");
                try
                {
                    CreateRandomFile(src, size);
                    string srcSha = Sha256(src);
                    var a = new Loopback(); var b = new Loopback();
                    var sender = new FileTransferManager(a);
                    var receiver = new FileTransferManager(b);
                    // Wired crosswise: a delivers the sender's messages to the receiver, and b
                    // delivers replies back.
                    a.Target = receiver; b.Target = sender;
                    bool accepted = false;
                    // Returning dst accepts every offer; `accepted` shows the offer reached the
                    // receiver.
                    receiver.ChooseSavePath = (n, s) => { accepted = true; return dst; };
                    string recvStatus = null;
                    // Only the receiver's last status line is kept, and the failure detail prints
                    // it.
                    receiver.Status = s => recvStatus = s;

                    var sw = Stopwatch.StartNew();
                    // Because delivery is synchronous, dst is already renamed and verified when
                    // this returns.
                    await sender.SendFileAsync(src);
                    sw.Stop();

                    // The larger of the two directions, since control replies and chunks travel on
                    // different Loopbacks.
                    int m = Math.Max(a.MaxObserved, b.MaxObserved);
                    maxMsg = Math.Max(maxMsg, m);
                    bool got = File.Exists(dst);
                    // -1 marks a missing file, so sizeOk is false.
                    long gotLen = got ? new FileInfo(dst).Length : -1;
                    string gotSha = got ? Sha256(dst) : "";
                    bool sizeOk = gotLen == size;
                    bool shaOk = got && string.Equals(gotSha, srcSha, StringComparison.OrdinalIgnoreCase);
                    bool capOk = !a.TooBig && !b.TooBig && m <= MaxMessage;
                    bool pass = accepted && got && sizeOk && shaOk && capOk;
                    allPass &= pass;
                    double mb = size / 1024.0 / 1024.0;
                    // Guards against a zero elapsed time.
                    double mbps = sw.Elapsed.TotalSeconds > 0 ? mb / sw.Elapsed.TotalSeconds : 0;
                    sb.AppendLine($"{(pass ? "PASS" : "FAIL")}  {label,-6} accepted={accepted} received={sizeOk} " +
                                  $"sha256={(shaOk ? "match" : "MISMATCH")} maxMsg={m}B  {sw.ElapsedMilliseconds}ms ({mbps:0.#} MB/s)");
                    if (!pass)
                        sb.AppendLine($"      detail: exists={got} dstLen={gotLen}/{size} capOk={capOk} tooBigA={a.TooBig} tooBigB={b.TooBig} recvStatus='{recvStatus}'");
                }
                catch (Exception ex) { allPass = false; sb.AppendLine($"FAIL  {label,-6} exception: {ex.Message}"); }
                finally { TryDelete(src); TryDelete(dst); TryDelete(dst + ".part"); }
            }

            sb.AppendLine(new string('-', 72));
            sb.AppendLine($"largest single data-channel message across all transfers: {maxMsg} B  " +
                          $"(cap {MaxMessage} B) -> {(maxMsg <= MaxMessage ? "within limit" : "OVER LIMIT")}");
            sb.AppendLine(allPass ? "RESULT: ALL PASSED — every file received complete, SHA-256 verified, no message over the cap."
                                  : "RESULT: FAILURES PRESENT (see above).");
            // Removes the temp directory and anything left in it.
            try { Directory.Delete(dir, true); } catch { }
            return (allPass, sb.ToString());
        }
    }
}
