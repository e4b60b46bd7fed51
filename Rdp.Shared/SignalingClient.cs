using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Rdp.Shared;

/// <summary>
/// WebSocket client for talking to the signaling server; exchanges JSON messages.
/// </summary>
public class SignalingClient : IAsyncDisposable
{
    /// <summary>
    /// Replaced on each reconnect, so other members must read the field at call time rather than
    /// cache the instance.
    /// </summary>
    private ClientWebSocket _ws = new();
    private readonly CancellationTokenSource _cts = new();
    private Task? _receiveLoop;

    public event Action<JsonObject>? MessageReceived;
    public event Action? Closed;

    public async Task ConnectAsync(string uri)
    {
        // A ClientWebSocket instance can only connect once — recreate if reused.
        if (_ws.State != WebSocketState.None)
        {
            try { _ws.Dispose(); } catch { }
            _ws = new ClientWebSocket();
        }
        await _ws.ConnectAsync(new Uri(uri), _cts.Token);
        _receiveLoop = Task.Run(ReceiveLoopAsync);
    }

    /// <summary>True while the signaling WebSocket is open and usable.</summary>
    public bool IsConnected => _ws.State == WebSocketState.Open;

    /// <summary>
    /// Serializes any object to one JSON text frame. Throws unless the socket is open, so callers
    /// must check IsConnected or handle the exception.
    /// </summary>
    public Task SendAsync(object message)
    {
        if (_ws.State != WebSocketState.Open)
            throw new InvalidOperationException("Not connected to the signaling server.");
        var json = JsonSerializer.Serialize(message);
        var bytes = Encoding.UTF8.GetBytes(json);
        return _ws.SendAsync(bytes, WebSocketMessageType.Text, true, _cts.Token);
    }

    private async Task ReceiveLoopAsync()
    {
        // A message longer than 64 KiB arrives in several frames; the inner loop appends each
        // chunk to the stream until EndOfMessage.
        var buffer = new byte[64 * 1024];
        try
        {
            while (_ws.State == WebSocketState.Open)
            {
                using var ms = new MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    result = await _ws.ReceiveAsync(buffer, _cts.Token);
                    // A close frame ends the loop at once, discarding any partial message, and the
                    // finally block still raises Closed.
                    if (result.MessageType == WebSocketMessageType.Close) return;
                    ms.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);

                // Decoding waits for the whole message so a multi-byte UTF-8 character split
                // across frames is not broken.
                var json = Encoding.UTF8.GetString(ms.ToArray());
                // A message that is not a JSON object, or a handler that throws, costs that message
                // only; the loop goes on receiving.
                try
                {
                    var obj = JsonNode.Parse(json)?.AsObject();
                    if (obj != null) MessageReceived?.Invoke(obj);
                }
                catch (Exception) { }
            }
        }
        catch (OperationCanceledException) { }
        catch (WebSocketException) { }
        finally
        {
            // Raised on every exit path, including cancellation from DisposeAsync, so handlers
            // must cope with an intentional shutdown.
            Closed?.Invoke();
        }
    }

    public async ValueTask DisposeAsync()
    {
        // The close handshake goes first, since cancelling the pending receive would abort the
        // socket; the receive loop then ends on the server's close frame.
        if (_ws.State == WebSocketState.Open)
        {
            try { await _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None); } catch { }
        }
        _cts.Cancel();
        _ws.Dispose();
    }
}
