using System;
using System.Collections.Generic;
using Rdp.Shared;
using MsCrypto = System.Security.Cryptography;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RdpApp;

/// <summary>
/// Shared update plumbing: update folder layout, a single update log,
/// version parsing, payload integrity and signature verification, the
/// persisted update state, and the manifest rollout gate.
/// </summary>
internal static class UpdateCommon
{
    private static readonly object _logLock = new();

    // ── Paths ────────────────────────────────────────────────────────────
    internal static string DataDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SelvizaConnect");

    /// <summary>Root of the update tree (staging, backup, health markers,
    /// log and state).</summary>
    internal static string UpdatesDir => Path.Combine(DataDir, "updates");
    internal static string StagingDir => Path.Combine(UpdatesDir, "staging");
    internal static string BackupDir => Path.Combine(UpdatesDir, "backup");
    internal static string HealthDir => Path.Combine(UpdatesDir, "health");
    internal static string LogPath => Path.Combine(UpdatesDir, "update.log");
    internal static string StatePath => Path.Combine(UpdatesDir, "state.json");

    /// <summary>Path of the per-version health marker file. Pure files: no
    /// IPC, no elevation.</summary>
    internal static string HealthMarker(string version) =>
        Path.Combine(HealthDir, $"ok-{Sanitize(version)}.marker");

    private static string Sanitize(string s)
    {
        // Keeps only letters, digits, '-', '.' and '_', so path separators in a version string
        // cannot move the marker out of HealthDir. A version with none of these characters gives
        // "ok-.marker".
        return new string(s.Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '.' || c == '_').ToArray());
    }

    // ── Logging ──────────────────────────────────────────────────────────
    // Single writer path so the update log reads as one chronological story.
    internal static void Log(string message)
    {
        var line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff}  {message}";
        try
        {
            // Serializes writers within this process only. Other processes appending to the same
            // log are not coordinated.
            lock (_logLock)
            {
                Directory.CreateDirectory(UpdatesDir);
                File.AppendAllText(LogPath, line + Environment.NewLine);
            }
        }
        catch { /* logging must never take the worker down */ }
    }

    // ── Version parsing ──────────────────────────────────────────────────
    // Accepts "4.051.017.0020", "57230", "1.7.24". A purely numeric form is
    // taken as is; the dotted form falls back to major.minor.patch.build
    // with each field given a fixed width of four digits so that "1.7.9"
    // sorts below "1.7.10"; missing trailing fields count as 0.
    internal static long ParseVersion(string v)
    {
        if (string.IsNullOrWhiteSpace(v)) return 0;
        v = v.Trim().TrimStart('v', 'V');
        // An all-digit string such as "57230" is returned as is, after any leading v/V is removed.
        if (long.TryParse(v, out var flat)) return flat;
        var parts = v.Split('.');
        long acc = 0;
        foreach (var p in parts.Concat(Enumerable.Repeat("0", 4)).Take(4))
        {
            acc *= 10000;
            // Only a field's leading digits count: "24-beta" gives 24, and "rc1" or an empty field
            // gives 0.
            if (long.TryParse(new string(p.TakeWhile(char.IsDigit).ToArray()), out var part))
                acc += part;
        }
        return acc;
    }

    // ── Integrity ────────────────────────────────────────────────────────
    internal static string Sha256File(string path)
    {
        using var fs = File.OpenRead(path);
        using var sha = MsCrypto.SHA256.Create();
        // Lower-case hex, which the hash comparison in VerifyPayload expects.
        return Convert.ToHexString(sha.ComputeHash(fs)).ToLowerInvariant();
    }

    /// <summary>
    /// Drops separators such as spaces or colons and upper-cases, so thumbprints compare regardless
    /// of formatting.
    /// </summary>
    internal static string NormalizeThumb(string? t) =>
        new((t ?? "").Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    // Pinned publisher list, built into the binary rather than read from the
    // manifest, so a rewritten manifest cannot introduce a new signer.
    internal static string[] AcceptedThumbprints =>
        "5AE1237437460ED2D91EEA50D36D3F79B8360117"
            .Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(NormalizeThumb)
            .Where(t => t.Length > 0)
            .Distinct()
            .ToArray();

    private const uint CERT_E_UNTRUSTEDROOT = 0x800B0109;

    [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, IntPtr pWVTData);
    [StructLayout(LayoutKind.Sequential)]
    private struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        public IntPtr pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }
    [StructLayout(LayoutKind.Sequential)]
    private struct WINTRUST_DATA
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;                 // WINTRUST_FILE_INFO*
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }

    internal readonly record struct VerifyResult(bool Ok, string Detail)
    {
        internal static VerifyResult Pass(string d) => new(true, d);
        internal static VerifyResult Fail(string d) => new(false, d);
    }

    /// <summary>Verify a downloaded/staged update payload BEFORE anything
    /// stops or overwrites. Requires size and SHA match AND an Authenticode
    /// signature whose signer is a pinned publisher.</summary>
    internal static VerifyResult VerifyPayload(string filePath, string expectedSha256, long expectedSize)
    {
        try
        {
            if (!File.Exists(filePath)) return VerifyResult.Fail("file missing");
            var fi = new FileInfo(filePath);
            // A manifest size of zero or less skips the length check, leaving the hash as the only
            // content check.
            if (expectedSize > 0 && fi.Length != expectedSize)
                return VerifyResult.Fail($"size mismatch (got {fi.Length}, want {expectedSize}) — interrupted download?");
            var got = Sha256File(filePath);
            // The expected hash matches in either of two forms: stripped of every non-alphanumeric
            // character (so "AB:CD…" compares as "abcd…") or just trimmed. Comparison ignores
            // case.
            if (!string.Equals(got, NormalizeThumb(expectedSha256).ToLowerInvariant(), StringComparison.OrdinalIgnoreCase)
                && !string.Equals(got, (expectedSha256 ?? "").Trim().ToLowerInvariant(), StringComparison.OrdinalIgnoreCase))
                return VerifyResult.Fail($"SHA-256 mismatch (got {got}) — corrupted or tampered");

            var pinned = AcceptedThumbprints;
            // An empty pinned list fails closed rather than accepting any signer.
            if (pinned.Length == 0)
                return VerifyResult.Fail("no signing certificate pinned in this build — refusing unsigned update");

            string signer;
            try
            {
                // Reads the signer certificate embedded in the file. It throws when the file
                // carries no Authenticode signature, which the catch turns into a failure.
                using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(filePath));
                signer = NormalizeThumb(cert.Thumbprint);
            }
            catch { return VerifyResult.Fail("file is not Authenticode-signed"); }
            if (!pinned.Contains(signer))
                return VerifyResult.Fail($"signer {signer} is not in the pinned publisher list");

            var trust = WinVerifyTrust(filePath);
            if (trust == 0)
                return VerifyResult.Pass($"signed by pinned publisher {signer}, fully trusted chain");
            // Reached only after the signer's thumbprint matched the pinned list. A chain ending
            // in an untrusted root is accepted because the pin, not the root store, identifies the
            // publisher. Every other non-zero WinVerifyTrust result fails.
            if (trust == unchecked((int)CERT_E_UNTRUSTEDROOT))
                return VerifyResult.Pass($"signed by pinned publisher {signer} (self-signed root, integrity verified)");
            return VerifyResult.Fail($"Authenticode signature INVALID (WinVerifyTrust 0x{unchecked((uint)trust):X8})");
        }
        catch (Exception ex) { return VerifyResult.Fail("verify error: " + ex.Message); }
    }

    private static int WinVerifyTrust(string path)
    {
        var action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"); // WINTRUST_ACTION_GENERIC_VERIFY_V2
        var pPath = Marshal.StringToHGlobalUni(path);
        var file = new WINTRUST_FILE_INFO
        {
            cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
            pcwszFilePath = pPath, hFile = IntPtr.Zero, pgKnownSubject = IntPtr.Zero,
        };
        var pFile = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
        Marshal.StructureToPtr(file, pFile, false);
        var data = new WINTRUST_DATA
        {
            cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
            dwUIChoice = 2 /* WTD_UI_NONE */,
            fdwRevocationChecks = 0 /* WTD_REVOKE_NONE */,
            dwUnionChoice = 1 /* WTD_CHOICE_FILE */,
            pFile = pFile,
            dwStateAction = 1 /* WTD_STATEACTION_VERIFY */,
            dwProvFlags = 0x00000100 /* WTD_SAFER_FLAG */,
        };
        var pData = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_DATA>());
        Marshal.StructureToPtr(data, pData, false);
        try
        {
            // hr from the verify call is the result that gets returned. The close call below only
            // releases the state handle, and its own result is ignored.
            var hr = WinVerifyTrust(IntPtr.Zero, ref action, pData);
            // Close the state handle (mandatory per MSDN).
            data = Marshal.PtrToStructure<WINTRUST_DATA>(pData);
            data.dwStateAction = 2 /* WTD_STATEACTION_CLOSE */;
            // The structure holds only integers and raw pointers, so freeing the old contents here
            // releases nothing that the finally block also frees.
            Marshal.StructureToPtr(data, pData, true);
            WinVerifyTrust(IntPtr.Zero, ref action, pData);
            return hr;
        }
        finally
        {
            // The buffers are freed only after both WinVerifyTrust calls, because the state data
            // refers to the file info and path.
            Marshal.FreeHGlobal(pData);
            Marshal.FreeHGlobal(pFile);
            Marshal.FreeHGlobal(pPath);
        }
    }

    // ── State ────────────────────────────────────────────────────────────
    internal sealed class UpdateState
    {
        public string? CurrentVersion { get; set; }
        public string? PreviousVersion { get; set; }
        public string? LastResult { get; set; }   // idle|staged|verified|swapped|rolled-back|failed
        public string? LastDetail { get; set; }
        public string? LastAttemptUtc { get; set; }
        public List<string> History { get; set; } = new List<string>();
    }

    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    internal static UpdateState LoadState()
    {
        // A file containing JSON null deserializes to null and also yields a fresh state.
        try { if (File.Exists(StatePath)) return JsonSerializer.Deserialize<UpdateState>(File.ReadAllText(StatePath)) ?? new UpdateState(); }
        catch { /* corrupt state must not wedge the updater */ }
        return new UpdateState();
    }

    internal static void SaveState(UpdateState s)
    {
        try
        {
            Directory.CreateDirectory(UpdatesDir);
            var tmp = StatePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(s, JsonOpts));
            // Between this delete and the move, no state file exists. A load in that window, or
            // after a failure here, returns a fresh empty state.
            if (File.Exists(StatePath)) File.Delete(StatePath);
            File.Move(tmp, StatePath);
        }
        catch (Exception ex) { Log("state save failed: " + ex.Message); }
    }

    // ── Rollout gate ─────────────────────────────────────────────────────
    // Pure decision helper: given a manifest's rollout block and a device id,
    // decide whether the update should be installed now or held off. If no
    // rollout block is present the answer is "yes, install".
    // Bucket math: first 4 bytes of SHA256(deviceId) mod 100 gives a stable
    // per-device bucket; the same device always lands in the same bucket so
    // operators can flip percentages over time without reshuffling the cohort.
    internal sealed class Rollout
    {
        [JsonPropertyName("enabledForAll")] public bool EnabledForAll { get; set; }
        [JsonPropertyName("percent")]       public int Percent { get; set; }
        [JsonPropertyName("testDeviceIds")] public List<string> TestDeviceIds { get; set; } = new();
    }

    internal sealed class Manifest
    {
        [JsonPropertyName("latest")]       public string Latest { get; set; } = "";
        [JsonPropertyName("url")]          public string Url    { get; set; } = "";
        [JsonPropertyName("sha256")]       public string Sha256 { get; set; } = "";
        [JsonPropertyName("size")]         public long   Size   { get; set; }
        [JsonPropertyName("signerThumbprint")] public string? SignerThumbprint { get; set; }
        [JsonPropertyName("mandatory")]    public bool   Mandatory { get; set; }
        [JsonPropertyName("minSupported")] public string? MinSupported { get; set; }
        [JsonPropertyName("notes")]        public string? Notes { get; set; }
        [JsonPropertyName("channel")]      public string? Channel { get; set; }
        [JsonPropertyName("rollout")]      public Rollout? Rollout { get; set; }
    }

    internal static (bool ok, string reason) RolloutAllows(Manifest m, string deviceId)
    {
        var r = m.Rollout;
        if (r is null) return (true, "no rollout gate");
        // Test-list membership is an exact, case-sensitive match on the device id.
        if (!string.IsNullOrEmpty(deviceId) && r.TestDeviceIds.Contains(deviceId))
            return (true, "device is on the test list");
        if (r.EnabledForAll) return (true, "enabled for all");
        // A device with an empty id is never admitted by percentage. Without a test-list or
        // enabled-for-all match, it falls through to "not yet enabled".
        if (r.Percent > 0 && !string.IsNullOrEmpty(deviceId))
        {
            var hash = MsCrypto.SHA256.HashData(Encoding.UTF8.GetBytes(deviceId));
            // Reads the first four hash bytes in machine byte order (little-endian on Windows) and
            // reduces them to a bucket from 0 to 99. A Percent of 100 or more therefore admits
            // every device that has an id.
            int bucket = (int)(BitConverter.ToUInt32(hash, 0) % 100);
            return bucket < r.Percent
                ? (true, $"in rollout bucket {bucket} < {r.Percent}%")
                : (false, $"held back (bucket {bucket} >= {r.Percent}%)");
        }
        return (false, "not yet enabled for this device");
    }

    /// <summary>
    /// Throws on malformed JSON and returns null for a JSON null document.
    /// </summary>
    internal static Manifest? ParseManifest(string json) => JsonSerializer.Deserialize<Manifest>(json);
}
