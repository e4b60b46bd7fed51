/*
 * Runs one of three console modes: a file-transfer self-check, an offline check of an update
 * payload against its manifest, or a live peer session driven by typed commands. In the peer mode,
 * relay messages of type signal feed the session, while session and file-manager events print to
 * the output writer. A loop reads input lines as commands until quit or the end of input. The
 * shared field answer joins the file manager's accept prompt to that loop: the prompt stores a
 * pending completion source, and the loop hands the next typed line to it instead of running it as
 * a command.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using SIPSorcery.Net;

namespace RdpApp;

internal static class Program
{
    private const string Usage = "usage: RdpApp <signaling-url> <peer-id> [--offer] [--turn <url> <user> <password>]\n" +
                                 "       RdpApp --selftest-ft\n" +
                                 "       RdpApp --verify-update <manifest.json> <payload-file> [<device-id>]";
    private const string Commands = "commands: send <path> | cancel | text <message> | input <message> | quit";

    internal static async Task<int> Main(string[] args)
    {
        // Exact one-element match: with any further argument this falls through to the peer path,
        // where the leading -- prints the usage and returns 2.
        if (args is ["--selftest-ft"])
        {
            var (pass, log) = await FileTransferSelfTest.RunAsync();
            Console.Write(log);
            return pass ? 0 : 1;
        }
        // The list pattern needs at least three elements and the length check allows at most four,
        // so the device id is optional and falls back to the machine name; five arguments fall
        // through to the usage message.
        if (args is ["--verify-update", var manifestPath, var payloadPath, ..] && args.Length <= 4)
            return VerifyUpdate(manifestPath, payloadPath, args.Length > 3 ? args[3] : Environment.MachineName);
        var turn = Array.IndexOf(args, "--turn");
        // --turn needs three values after it: with --turn at index 2, turn + 3 is 5, so the array
        // must hold at least six elements.
        if (args.Length < 2 || args[0].StartsWith("--") || (turn >= 0 && turn + 3 >= args.Length))
        {
            Console.Error.WriteLine(Usage);
            return 2;
        }
        var iceServers = turn >= 0
            ? WebRtcSession.DefaultIceServers(args[turn + 1], args[turn + 2], args[turn + 3])
            : WebRtcSession.DefaultIceServers();
        // Positions 0 and 1 are taken as the URL and peer id whatever they hold; --offer is
        // matched anywhere in args.
        return await RunPeerAsync(args[0], args[1], args.Contains("--offer"), iceServers, Console.In, Console.Out);
    }

    /// <summary>
    /// Joins the signaling client, the peer session and the file manager, then runs the typed commands
    /// until "quit" or the end of the input.
    /// </summary>
    internal static async Task<int> RunPeerAsync(string signalingUrl, string peerId, bool offer,
        List<RTCIceServer> iceServers, TextReader input, TextWriter output)
    {
        var signaling = new SignalingClient();
        var session = new WebRtcSession(signaling, offer, peerId);
        var files = new FileTransferManager(session);
        TaskCompletionSource<string>? answer = null; // the next typed line answers an incoming offer

        // Only messages of type signal with an object payload reach the session; anything else,
        // such as a relay error, is printed raw. Exceptions from handling a signal are caught and
        // printed rather than leaving the handler.
        signaling.MessageReceived += async message =>
        {
            if (message["type"]?.GetValue<string>() != "signal" || message["payload"] is not JsonObject payload)
            {
                output.WriteLine("signaling: " + message.ToJsonString());
                return;
            }
            try { await session.HandleSignalAsync(payload); }
            catch (Exception ex) { output.WriteLine("Signal from the other side failed: " + ex.Message); }
        };
        // Completed by the Closed event; the shutdown at the end awaits it, so the method returns
        // only after the signaling connection is seen closed.
        var signalingClosed = new TaskCompletionSource();
        signaling.Closed += () =>
        {
            output.WriteLine("Signaling connection closed.");
            signalingClosed.TrySetResult();
        };
        session.Diagnostic += line => output.WriteLine("[diag] " + line);
        session.ConnectionStateChanged += state => output.WriteLine($"Connection state: {state}");
        session.DataChannelOpen += () => output.WriteLine("Control channel open.");
        session.FileChannelOpen += () => output.WriteLine("Files channel open.");
        session.InputChannelOpen += () => output.WriteLine("Input channel open.");
        session.SecurityCodeReady += code =>
            output.WriteLine($"Security code: {code} — compare it with the code on the other side; if they differ, quit.");
        session.DataReceived += data => output.WriteLine("control> " + Encoding.UTF8.GetString(data));
        session.InputDataReceived += data => output.WriteLine("input> " + Encoding.UTF8.GetString(data));
        session.FileDataReceived += files.OnChannelData;

        files.Status = output.WriteLine;
        var tenths = new[] { -1, -1 }; // last tenth printed while receiving, while sending
        files.Progress = (done, total, sending) =>
        {
            // Prints at most once per tenth. For example, 45,000 of 100,000 bytes gives tenth 4,
            // and Exchange returns the previous value, so only the first callback reaching 4
            // prints 40%. Max(total, 1) keeps an empty file from dividing by zero.
            var tenth = (int)(done * 10 / Math.Max(total, 1));
            if (Interlocked.Exchange(ref tenths[sending ? 1 : 0], tenth) != tenth)
                output.WriteLine($"{(sending ? "Sending" : "Receiving")}: {tenth * 10}% ({done} of {total} bytes)");
        };
        // Resets both slots after a transfer, so the next transfer prints from 0% again.
        files.Finished = () => tenths[0] = tenths[1] = -1;
        files.ChooseSavePath = (name, size) =>
        {
            // Blocks on .Result until the input loop delivers the next typed line. Only y, trimmed
            // and in any case, accepts; the directory parts of the offered name are dropped, so
            // the file lands relative to the current directory. Any other answer returns null.
            var typed = new TaskCompletionSource<string>();
            // Volatile.Write publishes the pending prompt to the input loop, which takes it with
            // Interlocked.Exchange on another thread.
            Volatile.Write(ref answer, typed);
            output.WriteLine($"Accept {name} ({size} bytes)? [y/N]");
            return typed.Task.Result.Trim().Equals("y", StringComparison.OrdinalIgnoreCase) ? Path.GetFileName(name) : null;
        };

        // If the signaling server can't be reached, the method returns 1 before the session is
        // started.
        try
        {
            await signaling.ConnectAsync(signalingUrl);
        }
        catch (Exception ex)
        {
            output.WriteLine($"Cannot reach the signaling server at {signalingUrl}: {ex.Message}");
            return 1;
        }
        output.WriteLine("ICE servers: " + string.Join(", ", iceServers.Select(s => s.urls)));
        await session.StartAsync(iceServers);
        output.WriteLine(Commands);

        for (string? line; (line = input.ReadLine()) != null && line.Trim() != "quit";)
        {
            // The exchange clears the pending prompt, so exactly one typed line answers it and the
            // following lines are commands again.
            if (Interlocked.Exchange(ref answer, null) is { } pending)
            {
                pending.SetResult(line);
                continue;
            }
            // Splits into at most two trimmed parts: "text hello there" gives the command text and
            // the argument "hello there", while a bare "send" gives an empty argument.
            var parts = line.Trim().Split(' ', 2, StringSplitOptions.TrimEntries);
            var argument = parts.Length > 1 ? parts[1] : "";
            switch (parts[0])
            {
                // The send is not awaited, so the loop keeps reading lines, including cancel,
                // while the transfer runs.
                case "send": _ = files.SendFileAsync(argument); break;
                case "cancel": files.CancelActive(); break;
                case "text": session.Send(argument); break;
                case "input": session.SendInput(argument); break;
                // Empty lines are ignored; any unknown command reprints the command list.
                case "": break;
                default: output.WriteLine(Commands); break;
            }
        }
        // The session is closed first, then signaling is disposed, and the method waits for the
        // Closed event before returning 0.
        session.Close();
        await signaling.DisposeAsync();
        await signalingClosed.Task;
        return 0;
    }

    /// <summary>
    /// The update check in the order UpdateCommon gives: manifest, version, rollout gate, payload
    /// verification, then the state saved. Downloads, installs and swaps nothing.
    /// </summary>
    private static int VerifyUpdate(string manifestPath, string payloadPath, string deviceId)
    {
        UpdateCommon.Manifest? manifest;
        try
        {
            // Only read, access and JSON errors become exit code 1; any other exception
            // propagates.
            manifest = UpdateCommon.ParseManifest(File.ReadAllText(manifestPath));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return Report(1, $"Cannot read the manifest {manifestPath}: {ex.Message}");
        }
        // A file holding just the JSON literal null parses to a null manifest.
        if (manifest == null) return Report(1, $"The manifest {manifestPath} holds no manifest (JSON null).");

        var state = UpdateCommon.LoadState();
        // The current version is the saved one, else this assembly's version, else an empty
        // string.
        var current = state.CurrentVersion ?? typeof(Program).Assembly.GetName().Version?.ToString() ?? "";
        // A latest version equal to or older than the current one ends the check with exit 0, and
        // no state is saved.
        if (UpdateCommon.ParseVersion(manifest.Latest) <= UpdateCommon.ParseVersion(current))
            return Report(0, $"Up to date: current {current}, latest {manifest.Latest}.");
        var (allowed, reason) = UpdateCommon.RolloutAllows(manifest, deviceId);
        // A device outside the rollout also exits 0 without touching the state; only a payload
        // check below is recorded.
        if (!allowed) return Report(0, $"Update {manifest.Latest} is not for device {deviceId} yet: {reason}.");
        // The return value is dropped; this call only prints and logs the go-ahead.
        Report(0, $"Update {manifest.Latest} over {current} for device {deviceId}: {reason}.");

        var result = UpdateCommon.VerifyPayload(payloadPath, manifest.Sha256, manifest.Size);
        var outcome = result.Ok ? "verified" : "failed";
        state.LastResult = outcome;
        state.LastDetail = result.Detail;
        // The round-trip "o" format gives a sortable UTC timestamp, and the same string opens the
        // history entry.
        state.LastAttemptUtc = DateTime.UtcNow.ToString("o");
        state.History.Add($"{state.LastAttemptUtc} {manifest.Latest} {outcome}: {result.Detail}");
        UpdateCommon.SaveState(state);
        return Report(result.Ok ? 0 : 1, $"Payload {payloadPath} {outcome}: {result.Detail}");
    }

    /// <summary>Prints one step of the update check and writes it to the update log.</summary>
    private static int Report(int exitCode, string message)
    {
        Console.WriteLine(message);
        UpdateCommon.Log(message);
        return exitCode;
    }
}
