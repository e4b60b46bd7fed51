/*
 * Tests the update helpers and the update-verification command, with each test instance pointing
 * XDG_DATA_HOME at its own temporary folder so that saved state lands there and is deleted
 * afterwards. The cases pin down version packing, the rollout gate, the order of payload checks,
 * state persistence and the exit code of the verify command.
 */
using System.Security.Cryptography;
using static RdpApp.UpdateCommon;

[assembly: CollectionBehavior(DisableTestParallelization = true)] // tests set process-wide environment variables

namespace RdpApp.Tests;

public class UpdateCommonTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("rdp-update-").FullName;
    /// <summary>
    /// Field initializers run before the constructor body, so this captures the caller's value
    /// before the constructor overwrites it, and Dispose puts it back.
    /// </summary>
    private readonly string? _dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    /// <summary>Points the data folder (the local application-data folder) at a temporary folder.</summary>
    public UpdateCommonTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dir);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
        // The recursive delete also removes the state file written through the redirected data
        // folder.
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// A plain number passes through unchanged; a dotted form packs four fields of four decimal
    /// digits, so 1.7.24 becomes 1·10^12 + 7·10^8 + 24·10^4, and a leading v, a fourth zero field
    /// or a suffix after a dash does not change it.
    /// </summary>
    [Theory]
    [InlineData("57230", 57230L)]
    [InlineData("v1.7.24", 1_0007_0024_0000L)]
    [InlineData("1.7.24.0", 1_0007_0024_0000L)]
    [InlineData("1.7.24-beta", 1_0007_0024_0000L)]
    [InlineData("1.8", 1_0008_0000_0000L)]
    public void ParseVersionPadsDottedFormToFourFields(string version, long expected) =>
        Assert.Equal(expected, ParseVersion(version));

    /// <summary>
    /// A missing rollout, a listed test device or enabled-for-all passes; a percent passes only
    /// when the device bucket is below it, and an empty device ID fails even at 100.
    /// </summary>
    [Theory]
    [InlineData(null, "pc-42", true)]
    [InlineData("test", "pc-42", true)]
    [InlineData("all", "pc-42", true)]
    [InlineData("28", "pc-42", true)] // bucket of pc-42 is 27
    [InlineData("27", "pc-42", false)]
    [InlineData("100", "", false)]
    public void RolloutGate(string? gate, string deviceId, bool allowed)
    {
        var manifest = new Manifest
        {
            Rollout = gate switch
            {
                null => null,
                "test" => new Rollout { TestDeviceIds = { "pc-42" } },
                "all" => new Rollout { EnabledForAll = true },
                _ => new Rollout { Percent = int.Parse(gate) },
            }
        };
        Assert.Equal(allowed, RolloutAllows(manifest, deviceId).ok);
    }

    [Fact]
    public void VerifyPayloadRefusesMissingWrongSizeWrongHashAndUnsigned()
    {
        var payload = Path.Combine(_dir, "payload.bin");
        File.WriteAllBytes(payload, RandomNumberGenerator.GetBytes(1000));
        var sha = Sha256File(payload);
        Assert.Equal("file missing", VerifyPayload(payload + ".x", sha, 1000).Detail);
        Assert.StartsWith("size mismatch", VerifyPayload(payload, sha, 999).Detail);
        Assert.StartsWith("SHA-256 mismatch", VerifyPayload(payload, new string('0', 64), 1000).Detail);
        // An upper-case hash still gets past the hash check, so the comparison ignores case and
        // the signature check comes last.
        var unsigned = VerifyPayload(payload, sha.ToUpperInvariant(), 1000);
        Assert.False(unsigned.Ok);
        Assert.Equal("file is not Authenticode-signed", unsigned.Detail);
    }

    [Fact]
    public void StateIsSavedAndLoadedAndACorruptFileGivesAFreshState()
    {
        SaveState(new UpdateState { CurrentVersion = "1.7.24", LastResult = "verified", History = { "one" } });
        Assert.StartsWith(_dir, StatePath);
        var loaded = LoadState();
        Assert.Equal(("1.7.24", "verified", "one"), (loaded.CurrentVersion, loaded.LastResult, loaded.History.Single()));
        File.WriteAllText(StatePath, "{ not json");
        Assert.Null(LoadState().CurrentVersion);
    }

    [Fact]
    public async Task VerifyUpdateCommandRefusesAnUnsignedPayloadAndSavesTheFailure()
    {
        var payload = Path.Combine(_dir, "payload.bin");
        File.WriteAllBytes(payload, RandomNumberGenerator.GetBytes(1000));
        var manifest = Path.Combine(_dir, "manifest.json");
        File.WriteAllText(manifest, $$"""{"latest":"9.0","sha256":"{{Sha256File(payload)}}","size":1000}""");
        Assert.Equal(1, await Program.Main(["--verify-update", manifest, payload, "pc-42"]));
        var state = LoadState();
        Assert.Equal(("failed", "file is not Authenticode-signed"), (state.LastResult, state.LastDetail));
    }
}
