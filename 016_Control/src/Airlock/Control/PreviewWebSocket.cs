/*
 * Accepts a WebSocket on the current request and hands it to a hub, PreviewHub for thumbnails or
 * AudioStreamHub for audio, keyed by a number and a tap name.
 */
using Microsoft.AspNetCore.Http;

namespace Airlock.Control;

/// <summary>Route helpers that turn a WebSocket request into a preview/monitor subscription.</summary>
public static class PreviewWebSocket
{
    public static async Task<IResult> MapPreviewWebSocket(this HttpRequest request, int channel, string tap, PreviewHub hub)
    {
        // A plain HTTP request gets a 400 with a JSON error instead of an upgrade.
        if (!request.HttpContext.WebSockets.IsWebSocketRequest) return Results.BadRequest(new { error = "websocket expected" });
        using var ws = await request.HttpContext.WebSockets.AcceptWebSocketAsync();
        // Awaiting the hub keeps the request open while it streams; the using disposes the socket
        // when serving ends or the request is aborted.
        await hub.ServeAsync(channel, tap, ws, request.HttpContext.RequestAborted);
        return Results.Empty;
    }

    public static async Task<IResult> MapPreviewWebSocket(this HttpRequest request, int key, string tap, AudioStreamHub hub)
    {
        if (!request.HttpContext.WebSockets.IsWebSocketRequest) return Results.BadRequest(new { error = "websocket expected" });
        using var ws = await request.HttpContext.WebSockets.AcceptWebSocketAsync();
        await hub.ServeAsync(key, tap, ws, request.HttpContext.RequestAborted);
        return Results.Empty;
    }

    /// <summary>An encoder's or decoder's monitor stream: its "out" tap.</summary>
    public static Task<IResult> MapPreviewWebSocket(this HttpRequest request, int key, AudioStreamHub hub) =>
        request.MapPreviewWebSocket(key, "out", hub);
}
