using Microsoft.AspNetCore.Http;

using Airlock.Control; // These members belong to the one Program that src/Program.cs starts.

internal partial class Program
{
    /// <summary>/ws/scripts/log: subscribes the WebSocket to <see cref="ScriptLogHub"/>'s script log entries.</summary>
    private static async Task<IResult> ServeScriptLogSocket(HttpContext http, ScriptLogHub hub)
    {
        if (!http.WebSockets.IsWebSocketRequest) return Results.Ok();
        using var ws = await http.WebSockets.AcceptWebSocketAsync();
        await hub.ServeAsync(ws, http.RequestAborted);
        return Results.Empty;
    }
}
