// Stand-in for the signaling server, which can't be had here: a small relay with one WebSocket endpoint.
// A client names itself in the URL (ws://127.0.0.1:5080/?id=NAME). A JSON text message
// {"type":"signal","target":T,"payload":P} goes on to the client named T as
// {"type":"signal","from":NAME,"payload":P}; when no client is named T, the sender gets
// {"type":"error","message":...} back. It does nothing more: no accounts, rooms or message storage.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var app = WebApplication.Create(args);
app.UseWebSockets();
var clients = new ConcurrentDictionary<string, Client>();

app.Map("/", async (HttpContext context, string id) =>
{
    if (!context.WebSockets.IsWebSocketRequest) return Results.BadRequest("WebSocket only");
    var me = new Client(await context.WebSockets.AcceptWebSocketAsync());
    clients[id] = me;
    try
    {
        while (await me.ReceiveAsync() is { } text)
        {
            var message = JsonNode.Parse(text) as JsonObject;
            if (message?["type"]?.GetValue<string>() != "signal") continue;
            var target = message["target"]?.GetValue<string>() ?? "";
            if (clients.TryGetValue(target, out var peer))
                await peer.SendAsync(new JsonObject { ["type"] = "signal", ["from"] = id, ["payload"] = message["payload"]?.DeepClone() });
            else
                await me.SendAsync(new JsonObject { ["type"] = "error", ["message"] = $"no client named {target}" });
        }
    }
    catch (Exception ex) when (ex is WebSocketException or JsonException) { }
    finally { clients.TryRemove(new KeyValuePair<string, Client>(id, me)); }
    return Results.Empty;
});

app.Run();

/// <summary>One connected client; sends from several relays are taken one at a time.</summary>
internal sealed class Client(WebSocket socket)
{
    private readonly SemaphoreSlim _sending = new(1, 1);

    public async Task SendAsync(JsonObject message)
    {
        await _sending.WaitAsync();
        try { await socket.SendAsync(Encoding.UTF8.GetBytes(message.ToJsonString()), WebSocketMessageType.Text, true, default); }
        catch (WebSocketException) { } // the target has just gone
        finally { _sending.Release(); }
    }

    /// <summary>The next whole text message, or null once the client has gone.</summary>
    public async Task<string?> ReceiveAsync()
    {
        var buffer = new byte[64 * 1024];
        using var message = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(buffer, default);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, default);
                return null;
            }
            message.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);
        return Encoding.UTF8.GetString(message.ToArray());
    }
}
