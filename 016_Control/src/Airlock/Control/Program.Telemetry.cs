using Microsoft.AspNetCore.Http;

using Airlock.Control; // These members belong to the one Program that src/Program.cs starts.

internal partial class Program
{
    /// <summary>/ws/telemetry: subscribes the WebSocket to <see cref="TelemetryHub"/>'s per-second frames.</summary>
    private static async Task<IResult> ServeTelemetrySocket(HttpContext http, TelemetryHub hub)
    {
        if (!http.WebSockets.IsWebSocketRequest) return Results.BadRequest(new { error = "websocket expected" });
        using var ws = await http.WebSockets.AcceptWebSocketAsync();
        await hub.ServeAsync(ws, http.RequestAborted);
        return Results.Empty;
    }
}
