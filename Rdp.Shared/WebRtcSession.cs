using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using SIPSorcery.Net;

namespace Rdp.Shared;

/// <summary>
/// Wraps a SIPSorcery RTCPeerConnection and exposes byte-oriented data channels
/// (control, files, input), negotiated via SDP and ICE candidates exchanged over a signaling channel.
/// </summary>
public class WebRtcSession : IFileChannel
{
    private RTCPeerConnection? _pc;
    private readonly SignalingClient _signaling;
    private readonly bool _isOfferer;
    private RTCDataChannel? _dataChannel;
    private RTCDataChannel? _fileChannel;
    private RTCDataChannel? _inputChannel;

    public event Action? DataChannelOpen;
    public event Action<byte[]>? DataReceived;
    /// <summary>Bulk-frame received on the reliable "files" DataChannel.</summary>
    public event Action<byte[]>? FileDataReceived;
    public event Action? FileChannelOpen;
    /// <summary>Time-critical input datagram received on the unordered ("input") DataChannel.</summary>
    public event Action<byte[]>? InputDataReceived;
    public event Action? InputChannelOpen;
    public event Action<RTCPeerConnectionState>? ConnectionStateChanged;

    /// <summary>
    /// Out-of-band human verification code derived from the two DTLS certificate
    /// fingerprints exchanged in the signalling SDP. Because it is bound to the actual
    /// DTLS handshake, a matching code proves the media path has no man-in-the-middle.
    /// null until both fingerprints are known.
    /// </summary>
    public string? SecurityCode { get; private set; }
    public string? LocalFingerprint => _localFingerprint;
    public string? RemoteFingerprint => _remoteFingerprint;
    public event Action<string>? SecurityCodeReady;

    private static string? ExtractFingerprint(string? sdp)
    {
        if (string.IsNullOrEmpty(sdp)) return null;
        // Only the first fingerprint line counts; the value keeps its hash-algorithm prefix,
        // lower-cased, so both peers hash identical text.
        foreach (var line in sdp.Split('\n'))
        {
            var l = line.Trim();
            if (l.StartsWith("a=fingerprint:", StringComparison.OrdinalIgnoreCase))
                return l.Substring("a=fingerprint:".Length).Trim().ToLowerInvariant();
        }
        return null;
    }

    private string? _localFingerprint;
    private string? _remoteFingerprint;

    private void TrySetFingerprints(string? localSdp, string? remoteSdp)
    {
        // Each fingerprint is captured only once; later SDPs from renegotiation never change it or
        // the code.
        if (localSdp != null && _localFingerprint == null) _localFingerprint = ExtractFingerprint(localSdp);
        if (remoteSdp != null && _remoteFingerprint == null) _remoteFingerprint = ExtractFingerprint(remoteSdp);

        // The code is computed and SecurityCodeReady fires at most once, as soon as both sides are
        // known, whichever arrives first.
        if (SecurityCode == null && _localFingerprint != null && _remoteFingerprint != null)
        {
            SecurityCode = ComputeSecurityCode(_localFingerprint, _remoteFingerprint);
            Diag($"DTLS fingerprints bound — security code {SecurityCode} " +
                 $"(local={Short(_localFingerprint)} remote={Short(_remoteFingerprint)})");
            SecurityCodeReady?.Invoke(SecurityCode);
        }
    }

    private static string Short(string fp)
    {
        // keep the first 4 octets so we don't spam output
        var sp = fp.IndexOf(' ');
        // Drops the algorithm name before the first space; 11 characters are four hex octets with
        // their three colons.
        var hex = sp >= 0 ? fp[(sp + 1)..] : fp;
        return hex.Length > 11 ? hex[..11] + "…" : hex;
    }

    private static string ComputeSecurityCode(string fpA, string fpB)
    {
        // Order-independent combination so both sides produce the same code.
        var ordered = string.CompareOrdinal(fpA, fpB) <= 0 ? fpA + "|" + fpB : fpB + "|" + fpA;
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes("selviza-dtls-sas|" + ordered));
        // The first four hash bytes form a big-endian uint and are reduced to eight decimal
        // digits; for example 0x1234ABCD is 305441741, giving 05441741 and the code "0544-1741".
        var number = (uint)((hash[0] << 24) | (hash[1] << 16) | (hash[2] << 8) | hash[3]) % 100_000_000u;
        var s = number.ToString("D8");
        return s[..4] + "-" + s[4..];
    }

    /// <summary>Diagnostic trace (ICE candidates, connection states) for connectivity debugging.</summary>
    public event Action<string>? Diagnostic;

    private void Diag(string msg) => Diagnostic?.Invoke(msg);

    private static string CandType(string candidate)
    {
        if (string.IsNullOrEmpty(candidate)) return "?";
        // Returns the word after "typ " in a candidate line, such as host, srflx or relay, or "?"
        // when absent.
        var idx = candidate.IndexOf("typ ", StringComparison.Ordinal);
        if (idx < 0) return "?";
        var rest = candidate[(idx + 4)..];
        var sp = rest.IndexOf(' ');
        return sp >= 0 ? rest[..sp] : rest;
    }

    public WebRtcSession(SignalingClient signaling, bool isOfferer, string relayTargetId)
    {
        _signaling = signaling;
        _isOfferer = isOfferer;
        _relayTargetId = relayTargetId;
    }

    /// <summary>
    /// Default ICE server list: public STUN + optional TURN relay.
    /// TURN is what makes sessions work across NATs that STUN alone cannot traverse
    /// (symmetric NAT, CGNAT, cellular), so connectivity never depends on a third-party
    /// P2P match — it falls back to a self-hosted media relay.
    /// </summary>
    public static List<RTCIceServer> DefaultIceServers(string? turnUrl = null, string? turnUser = null, string? turnPassword = null)
    {
        var servers = new List<RTCIceServer>
        {
            new() { urls = "stun:stun.l.google.com:19302" }
        };
        if (!string.IsNullOrWhiteSpace(turnUrl))
        {
            // UDP turn: plus a TCP variant — some ISPs throttle or block UDP,
            // and TURN-over-TCP is a strong fallback for carrier-grade NAT.
            servers.Add(new() { urls = turnUrl, username = turnUser, credential = turnPassword });
            // A TCP twin is added only when the URL names no transport; "&" or "?" is chosen so an
            // existing query string stays valid.
            if (!turnUrl.Contains("transport=", StringComparison.OrdinalIgnoreCase))
            {
                var sep = turnUrl.Contains('?') ? "&" : "?";
                servers.Add(new() { urls = turnUrl + sep + "transport=tcp", username = turnUser, credential = turnPassword });
            }
        }
        return servers;
    }

    /// <summary>
    /// Chooses the internet-facing network address to bind the ICE agent to.
    /// Overrides: SELVIZA_BIND_ADDRESS=ip forces a specific NIC; SELVIZA_ICE_ALL_INTERFACES=1
    /// restores binding to every interface. By default this avoids Docker/WSL/virtual
    /// NICs that otherwise corrupt the ICE connection.
    /// </summary>
    private static IPAddress? SelectInternetFacingAddress()
    {
        var forced = Environment.GetEnvironmentVariable("SELVIZA_BIND_ADDRESS");
        // An unparsable override is ignored and normal selection continues.
        if (!string.IsNullOrWhiteSpace(forced) && IPAddress.TryParse(forced, out var forcedIp))
            return forcedIp;
        if (Environment.GetEnvironmentVariable("SELVIZA_ICE_ALL_INTERFACES") == "1")
            return null;

        try
        {
            // Connecting a UDP socket sends no packets; it only asks the OS which local address
            // would route to that destination.
            using var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            s.Connect(new IPEndPoint(IPAddress.Parse("8.8.8.8"), 65530));
            if (s.LocalEndPoint is IPEndPoint ep)
            {
                var addr = ep.Address;
                var b = addr.GetAddressBytes();
                // Only IPv4 link-local is tested, since the socket is IPv4-only.
                bool linkLocal = b.Length == 4 && b[0] == 169 && b[1] == 254; // 169.254/16
                bool bogon = IPAddress.IsLoopback(addr) || addr.Equals(IPAddress.Any)
                             || linkLocal;  // APIPA binding breaks UDP send (WSAEADDRNOTAVAIL)
                if (!bogon)
                    return addr;
            }
        }
        catch { /* fall back to all interfaces */ }
        // Null means bind to all interfaces.
        return null;
    }

    /// <summary>Creates the local peer connection and (if offerer) the data channels, sending a local SDP offer.</summary>
    public async Task StartAsync(List<RTCIceServer> iceServers)
    {
        var cfg = new RTCConfiguration { iceServers = iceServers };
        var bind = SelectInternetFacingAddress();
        if (bind != null)
        {
            cfg.X_BindAddress = bind;
            Diag($"ICE bound to internet-facing address {bind} (Docker/WSL/virtual NICs excluded)");
        }
        else
        {
            Diag("ICE using all local interfaces (no single internet-facing address detected)");
        }
        if (Environment.GetEnvironmentVariable("SELVIZA_ICE_RELAY_ONLY") == "1")
        {
            cfg.iceTransportPolicy = RTCIceTransportPolicy.relay;
            Diag("ICE transport policy: relay-only (SELVIZA_ICE_RELAY_ONLY=1)");
        }
        _pc = new RTCPeerConnection(cfg, 0);
        // A null candidate marks the end of gathering and is not forwarded. Sends are
        // fire-and-forget, so a failed send is not observed here.
        _pc.onicecandidate += candidate =>
        {
            if (candidate == null) return;
            Diag($"ICE local candidate [{CandType(candidate.candidate)}]: {candidate.candidate}");
            _ = SendSignalAsync(new JsonObject
            {
                ["kind"] = "ice",
                ["candidate"] = candidate.candidate,
                ["sdpMid"] = candidate.sdpMid,
                ["sdpMLineIndex"] = candidate.sdpMLineIndex
            });
        };
        _pc.onicegatheringstatechange += state => Diag($"ICE gathering state: {state}");
        _pc.oniceconnectionstatechange += state => Diag($"ICE connection state: {state}");
        _pc.onconnectionstatechange += state =>
        {
            Diag($"peer connection state: {state}");
            ConnectionStateChanged?.Invoke(state);
        };

        // Only the answerer receives channels this way; any label other than "files" or "input" is
        // treated as the control channel.
        _pc.ondatachannel += channel =>
        {
            if (channel.label == "files")
            {
                _fileChannel = channel;
                WireFileChannel(channel);
            }
            else if (channel.label == "input")
            {
                _inputChannel = channel;
                WireInputChannel(channel);
            }
            else
            {
                _dataChannel = channel;
                WireDataChannel(channel);
            }
        };

        // Only the offerer creates channels, and must do so before createOffer so the offer
        // includes the data section.
        if (_isOfferer)
        {
            _dataChannel = await _pc.createDataChannel("control");
            WireDataChannel(_dataChannel);

            // Separate reliable channel for bulk file transfer so large payloads
            // don't head-of-line-block the input/control channel.
            _fileChannel = await _pc.createDataChannel("files");
            WireFileChannel(_fileChannel);

            // Input channel: unordered so pointer updates are not held back
            // behind earlier ones.
            _inputChannel = await _pc.createDataChannel("input",
                new RTCDataChannelInit { ordered = false });
            WireInputChannel(_inputChannel);

            var offer = _pc.createOffer();
            await _pc.setLocalDescription(offer);
            // The offerer's local fingerprint is recorded here; the remote one comes with the
            // answer in HandleSignalAsync.
            TrySetFingerprints(offer.sdp, null);
            await SendSignalAsync(new JsonObject
            {
                ["kind"] = "sdp",
                ["type"] = "offer",
                ["sdp"] = offer.sdp
            });
        }
    }

    private void WireDataChannel(RTCDataChannel channel)
    {
        channel.onopen += () => DataChannelOpen?.Invoke();
        channel.onmessage += (chan, proto, data) => DataReceived?.Invoke(data);
    }

    private void WireFileChannel(RTCDataChannel channel)
    {
        channel.onopen += () => FileChannelOpen?.Invoke();
        channel.onmessage += (chan, proto, data) => FileDataReceived?.Invoke(data);
    }

    private void WireInputChannel(RTCDataChannel channel)
    {
        channel.onopen += () => InputChannelOpen?.Invoke();
        channel.onmessage += (chan, proto, data) => InputDataReceived?.Invoke(data);
    }

    /// <summary>Handles a signaling message from the peer (SDP or ICE candidate).</summary>
    public async Task HandleSignalAsync(JsonObject payload)
    {
        // Signals arriving before StartAsync are dropped, not queued, so StartAsync must run
        // before messages are relayed.
        if (_pc == null) return;

        var kind = payload["kind"]?.GetValue<string>();
        if (kind == "sdp")
        {
            // A missing "type" or "sdp" field throws here.
            var type = payload["type"]!.GetValue<string>();
            var sdp = payload["sdp"]!.GetValue<string>();
            // Any type other than "offer" is treated as an answer.
            var sdpType = type == "offer" ? RTCSdpType.offer : RTCSdpType.answer;
            // The remote description must be set before createAnswer, which derives the answer
            // from it.
            _pc.setRemoteDescription(new RTCSessionDescriptionInit { type = sdpType, sdp = sdp });
            TrySetFingerprints(null, sdp);

            if (sdpType == RTCSdpType.offer)
            {
                var answer = _pc.createAnswer(null);
                await _pc.setLocalDescription(answer);
                TrySetFingerprints(answer.sdp, null);
                await SendSignalAsync(new JsonObject
                {
                    ["kind"] = "sdp",
                    ["type"] = "answer",
                    ["sdp"] = answer.sdp
                });
            }
        }
        else if (kind == "ice")
        {
            var cand = payload["candidate"]?.GetValue<string>();
            if (string.IsNullOrEmpty(cand)) return;
            Diag($"ICE remote candidate [{CandType(cand)}]: {cand}");
            _pc.addIceCandidate(new RTCIceCandidateInit
            {
                candidate = cand,
                sdpMid = payload["sdpMid"]?.GetValue<string>(),
                sdpMLineIndex = payload["sdpMLineIndex"]?.GetValue<ushort>() ?? 0
            });
        }
    }

    private readonly string _relayTargetId;

    private Task SendSignalAsync(JsonObject payload)
    {
        // The server relays the payload to the peer named by the target id.
        return _signaling.SendAsync(new
        {
            type = "signal",
            target = _relayTargetId,
            payload
        });
    }

    /// <summary>Send a binary frame over the reliable control DataChannel.</summary>
    public void Send(byte[] data) => _dataChannel?.send(data);

    public void Send(string text) => _dataChannel?.send(text);

    /// <summary>Send a bulk file frame over the reliable "files" DataChannel.</summary>
    public void SendFile(byte[] data) => _fileChannel?.send(data);

    /// <summary>True once the "files" DataChannel has opened.</summary>
    public bool FileChannelReady => _fileChannel?.readyState == RTCDataChannelState.open;

    /// <summary>Bytes queued on the "files" channel but not yet handed to SCTP —
    /// lets the sender throttle bulk data.</summary>
    public ulong FileBufferedAmount => _fileChannel?.bufferedAmount ?? 0;

    /// <summary>
    /// Send a time-critical service datagram (pointer shape/position).
    /// Uses the input channel when open, else falls back to the control channel.
    /// </summary>
    public void SendInput(byte[] data)
    {
        // Falls back to the ordered control channel until the input channel opens, so early
        // datagrams are not lost.
        if (_inputChannel?.readyState == RTCDataChannelState.open)
            _inputChannel.send(data);
        else
            _dataChannel?.send(data);
    }

    public void SendInput(string text)
    {
        if (_inputChannel?.readyState == RTCDataChannelState.open)
            _inputChannel.send(text);
        else
            _dataChannel?.send(text);
    }

    /// <summary>True once the input DataChannel is open.</summary>
    public bool InputChannelReady => _inputChannel?.readyState == RTCDataChannelState.open;

    /// <summary>Bytes queued on the control DataChannel but not yet handed to SCTP —
    /// used by the sender to throttle and avoid unbounded buffering.</summary>
    public ulong BufferedAmount => _dataChannel?.bufferedAmount ?? 0;

    /// <summary>
    /// Closing the peer connection does not dispose the signaling client, which the caller still
    /// owns.
    /// </summary>
    public void Close() => _pc?.close();
}
