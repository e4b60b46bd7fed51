// Stand-in for the SIPSorcery WebRTC library (namespace SIPSorcery.Net), which no package registry here
// serves. It holds only the members that Rdp.Shared.WebRtcSession calls, written from those calls, and
// carries the data channels between two peers over one plain TCP connection on this machine.
// It does not do: ICE connectivity checks, STUN or TURN (the ICE servers are ignored, so a relay-only
// policy never connects), DTLS (the SDP fingerprint is the SHA-256 of a random key drawn once per peer
// connection, not of a certificate), SCTP, unordered delivery or renegotiation.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Channels;

namespace SIPSorcery.Net;

public enum RTCSdpType { offer, answer }
public enum RTCIceTransportPolicy { all, relay }
public enum RTCIceGatheringState { @new, gathering, complete }
public enum RTCIceConnectionState { @new, checking, connected, disconnected, failed, closed }
public enum RTCPeerConnectionState { @new, connecting, connected, disconnected, failed, closed }
public enum RTCDataChannelState { connecting, open, closing, closed }
/// <summary>How a data-channel message was sent: as a string or as bytes.</summary>
public enum RTCDataChannelPayload { text = 1, binary = 2 }

public class RTCIceServer
{
    public string? urls { get; set; }
    public string? username { get; set; }
    public string? credential { get; set; }
}

public class RTCConfiguration
{
    public List<RTCIceServer>? iceServers { get; set; }
    /// <summary>Address the host candidate listens on; loopback when null.</summary>
    public IPAddress? X_BindAddress { get; set; }
    public RTCIceTransportPolicy iceTransportPolicy { get; set; }
}

public class RTCSessionDescriptionInit
{
    public RTCSdpType type { get; set; }
    public string sdp { get; set; } = "";
}

public class RTCIceCandidateInit
{
    public string candidate { get; set; } = "";
    public string? sdpMid { get; set; }
    public ushort sdpMLineIndex { get; set; }
}

public class RTCIceCandidate : RTCIceCandidateInit { }

public class RTCDataChannelInit
{
    public bool? ordered { get; set; }
}

public class RTCDataChannel
{
    private readonly RTCPeerConnection _pc;
    private long _buffered;

    internal RTCDataChannel(RTCPeerConnection pc, string label)
    {
        _pc = pc;
        this.label = label;
    }

    public string label { get; }
    public RTCDataChannelState readyState { get; internal set; } = RTCDataChannelState.connecting;
    /// <summary>Bytes handed to send and not yet written to the connection.</summary>
    public ulong bufferedAmount => (ulong)Interlocked.Read(ref _buffered);

    public event Action? onopen;
    public event Action<RTCDataChannel, RTCDataChannelPayload, byte[]>? onmessage;

    public void send(byte[] data) => Send(RTCDataChannelPayload.binary, data);

    public void send(string text) => Send(RTCDataChannelPayload.text, Encoding.UTF8.GetBytes(text));

    private void Send(RTCDataChannelPayload kind, byte[] data)
    {
        // As on a real data channel, nothing goes out before the channel opens or after it closes.
        if (readyState != RTCDataChannelState.open) return;
        Interlocked.Add(ref _buffered, data.Length);
        if (!_pc.Enqueue(this, (byte)kind, data)) Written(data.Length);
    }

    internal void Written(int count) => Interlocked.Add(ref _buffered, -count);

    internal void Open()
    {
        readyState = RTCDataChannelState.open;
        onopen?.Invoke();
    }

    internal void Receive(byte kind, byte[] data) => onmessage?.Invoke(this, (RTCDataChannelPayload)kind, data);
}

public class RTCPeerConnection
{
    /// <summary>Frame kind that tells the answerer about one of the offerer's channels.</summary>
    private const byte Announce = 0;

    private readonly RTCConfiguration _config;
    private readonly int _bindPort;
    private readonly string _fingerprint;
    private readonly List<RTCDataChannel> _channels = new();
    private readonly Channel<(RTCDataChannel Channel, byte Kind, byte[] Data)> _outgoing =
        Channel.CreateUnbounded<(RTCDataChannel, byte, byte[])>(new UnboundedChannelOptions { SingleReader = true });
    private TcpListener? _listener;
    private IPEndPoint? _remoteHost;
    private bool _remoteIsOffer, _connecting, _closed;

    public event Action<RTCIceCandidate?>? onicecandidate;
    public event Action<RTCIceGatheringState>? onicegatheringstatechange;
    public event Action<RTCIceConnectionState>? oniceconnectionstatechange;
    public event Action<RTCPeerConnectionState>? onconnectionstatechange;
    public event Action<RTCDataChannel>? ondatachannel;

    /// <param name="bindPort">Port of the host candidate; 0 takes a free one.</param>
    public RTCPeerConnection(RTCConfiguration config, int bindPort)
    {
        _config = config;
        _bindPort = bindPort;
        _fingerprint = Convert.ToHexString(SHA256.HashData(RandomNumberGenerator.GetBytes(32)))
            .Chunk(2).Select(octet => new string(octet)).Aggregate((a, b) => a + ":" + b);
    }

    private bool RelayOnly => _config.iceTransportPolicy == RTCIceTransportPolicy.relay;

    public Task<RTCDataChannel> createDataChannel(string label, RTCDataChannelInit? init = null)
    {
        var channel = new RTCDataChannel(this, label);
        lock (_channels) _channels.Add(channel);
        return Task.FromResult(channel);
    }

    public RTCSessionDescriptionInit createOffer() => Describe(RTCSdpType.offer);

    public RTCSessionDescriptionInit createAnswer(object? options) => Describe(RTCSdpType.answer);

    private RTCSessionDescriptionInit Describe(RTCSdpType type) => new()
    {
        type = type,
        sdp = "v=0\r\no=- 0 0 IN IP4 127.0.0.1\r\ns=-\r\nt=0 0\r\n" +
              "m=application 9 TCP/DTLS/SCTP webrtc-datachannel\r\nc=IN IP4 0.0.0.0\r\na=mid:0\r\n" +
              $"a=fingerprint:sha-256 {_fingerprint}\r\n"
    };

    /// <summary>
    /// Gathers the one host candidate: a TCP listener on the bind address. The offering side accepts
    /// the answering side's connection on it.
    /// </summary>
    public Task setLocalDescription(RTCSessionDescriptionInit description)
    {
        onicegatheringstatechange?.Invoke(RTCIceGatheringState.gathering);
        if (!RelayOnly && _listener == null)
        {
            var address = _config.X_BindAddress ?? IPAddress.Loopback;
            _listener = new TcpListener(address, _bindPort);
            _listener.Start();
            var port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            if (description.type == RTCSdpType.offer) _ = AcceptAsync(_listener);
            onicecandidate?.Invoke(new RTCIceCandidate
            {
                candidate = $"candidate:1 1 tcp 2130706431 {address} {port} typ host",
                sdpMid = "0",
                sdpMLineIndex = 0
            });
        }
        onicegatheringstatechange?.Invoke(RTCIceGatheringState.complete);
        onicecandidate?.Invoke(null);
        return Task.CompletedTask;
    }

    public void setRemoteDescription(RTCSessionDescriptionInit description)
    {
        lock (_channels) _remoteIsOffer = description.type == RTCSdpType.offer;
        TryConnect();
    }

    /// <summary>Keeps the first remote host candidate, "candidate:f c tcp prio ip port typ host".</summary>
    public void addIceCandidate(RTCIceCandidateInit init)
    {
        var f = init.candidate.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (f.Length < 8 || !f[2].Equals("tcp", StringComparison.OrdinalIgnoreCase) || f[7] != "host") return;
        lock (_channels) _remoteHost ??= new IPEndPoint(IPAddress.Parse(f[4]), int.Parse(f[5]));
        TryConnect();
    }

    /// <summary>The answering side connects once it has the offer and a remote host candidate.</summary>
    private void TryConnect()
    {
        IPEndPoint? remote;
        lock (_channels)
        {
            if (!_remoteIsOffer || _remoteHost == null || _connecting || _closed || RelayOnly) return;
            _connecting = true;
            remote = _remoteHost;
        }
        _ = ConnectAsync(remote);
    }

    private async Task ConnectAsync(IPEndPoint remote)
    {
        oniceconnectionstatechange?.Invoke(RTCIceConnectionState.checking);
        onconnectionstatechange?.Invoke(RTCPeerConnectionState.connecting);
        var tcp = new TcpClient(remote.AddressFamily);
        try
        {
            await tcp.ConnectAsync(remote);
        }
        catch (SocketException)
        {
            tcp.Dispose();
            oniceconnectionstatechange?.Invoke(RTCIceConnectionState.failed);
            onconnectionstatechange?.Invoke(RTCPeerConnectionState.failed);
            return;
        }
        Connected(tcp, false);
    }

    private async Task AcceptAsync(TcpListener listener)
    {
        TcpClient tcp;
        try { tcp = await listener.AcceptTcpClientAsync(); }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException) { return; } // closed
        listener.Stop();
        Connected(tcp, true);
    }

    private void Connected(TcpClient tcp, bool isOfferer)
    {
        RTCDataChannel[] created;
        lock (_channels)
        {
            if (_closed) { tcp.Dispose(); return; }
            created = _channels.ToArray();
        }
        tcp.NoDelay = true;
        oniceconnectionstatechange?.Invoke(RTCIceConnectionState.connected);
        onconnectionstatechange?.Invoke(RTCPeerConnectionState.connected);
        _ = WriteLoopAsync(tcp);
        _ = Task.Run(() => ReadLoop(tcp.GetStream()));
        if (!isOfferer) return;
        foreach (var channel in created)
        {
            Enqueue(channel, Announce, []);
            channel.Open();
        }
    }

    internal bool Enqueue(RTCDataChannel channel, byte kind, byte[] data) => _outgoing.Writer.TryWrite((channel, kind, data));

    /// <summary>Writes each frame: channel label, kind, length, bytes. Ends the connection once close() drained it.</summary>
    private async Task WriteLoopAsync(TcpClient tcp)
    {
        var writer = new BinaryWriter(new BufferedStream(tcp.GetStream(), 64 * 1024));
        try
        {
            while (await _outgoing.Reader.WaitToReadAsync())
            {
                while (_outgoing.Reader.TryRead(out var frame))
                {
                    writer.Write(frame.Channel.label);
                    writer.Write(frame.Kind);
                    writer.Write(frame.Data.Length);
                    writer.Write(frame.Data);
                    frame.Channel.Written(frame.Data.Length);
                }
                writer.Flush();
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException) { } // the read loop reports it
        finally { tcp.Dispose(); }
    }

    private void ReadLoop(Stream stream)
    {
        var reader = new BinaryReader(new BufferedStream(stream, 64 * 1024));
        try
        {
            while (true)
            {
                var label = reader.ReadString();
                var kind = reader.ReadByte();
                var data = reader.ReadBytes(reader.ReadInt32());
                if (kind == Announce)
                {
                    var channel = new RTCDataChannel(this, label);
                    lock (_channels) _channels.Add(channel);
                    ondatachannel?.Invoke(channel);
                    channel.Open();
                }
                else
                {
                    RTCDataChannel? channel;
                    lock (_channels) channel = _channels.Find(c => c.label == label);
                    channel?.Receive(kind, data);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException) { } // connection ended
        Shut(RTCPeerConnectionState.disconnected);
    }

    public void close() => Shut(RTCPeerConnectionState.closed);

    private void Shut(RTCPeerConnectionState state)
    {
        RTCDataChannel[] channels;
        lock (_channels)
        {
            if (_closed) return;
            _closed = true;
            channels = _channels.ToArray();
        }
        _listener?.Stop();
        _outgoing.Writer.TryComplete();
        foreach (var channel in channels) channel.readyState = RTCDataChannelState.closed;
        oniceconnectionstatechange?.Invoke(state == RTCPeerConnectionState.closed
            ? RTCIceConnectionState.closed : RTCIceConnectionState.disconnected);
        onconnectionstatechange?.Invoke(state);
    }
}
