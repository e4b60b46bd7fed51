/*
 * Checks the ICE server list for a WebRTC session: the public STUN server comes first without
 * credentials, and a TURN URL adds itself plus a TCP copy with the given credentials, unless it
 * already names a transport.
 */
using SIPSorcery.Net;

namespace RdpApp.Tests;

public class WebRtcSessionTests
{
    [Theory]
    [InlineData(null, "stun:stun.l.google.com:19302 ||")]
    [InlineData("turn:127.0.0.1:3478",
        "stun:stun.l.google.com:19302 || ; turn:127.0.0.1:3478 |u|p ; turn:127.0.0.1:3478?transport=tcp |u|p")]
    [InlineData("turn:127.0.0.1:3478?ttl=60",
        "stun:stun.l.google.com:19302 || ; turn:127.0.0.1:3478?ttl=60 |u|p ; turn:127.0.0.1:3478?ttl=60&transport=tcp |u|p")]
    [InlineData("turn:127.0.0.1:3478?transport=udp", "stun:stun.l.google.com:19302 || ; turn:127.0.0.1:3478?transport=udp |u|p")]
    public void DefaultIceServersAddTurnAndItsTcpTwin(string? turnUrl, string expected)
    {
        var servers = WebRtcSession.DefaultIceServers(turnUrl, "u", "p");
        // Each server prints as URL|user|credential.
        Assert.Equal(expected, string.Join(" ; ", servers.Select((RTCIceServer s) => $"{s.urls} |{s.username}|{s.credential}")));
    }
}
