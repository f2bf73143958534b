/*
 * Handles panel traffic as newline-delimited JSON: Parse turns an inbound line into a
 * PanelClientMessage, and Line serializes an outbound object and appends the newline. The TryMap
 * methods translate a client action name into a video command, video censor command, slate state
 * or audio command through case-insensitive tables. IsExitAction tells whether an action belongs
 * to the channel's exit set. The same action name can map differently per channel (for example
 * "censor" yields FrameCensorCommand.Censor or AudioCommandKind.Censor), so the caller must pick
 * the table by channel.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Airlock.Control.Redundancy;
using Airlock.Engine;

namespace Airlock.Control.Panel;

/// <summary>
/// The client → server panel messages.
/// </summary>
public sealed class PanelClientMessage
{
    /// <summary>
    /// Defaults to an empty string so a message without "type" still has a non-null Type after
    /// deserialization.
    /// </summary>
    [JsonPropertyName("type")] public string Type { get; set; } = "";
    [JsonPropertyName("proto")] public int? Proto { get; set; }
    [JsonPropertyName("token")] public string? Token { get; set; }
    [JsonPropertyName("client")] public string? Client { get; set; }
    [JsonPropertyName("clientVersion")] public string? ClientVersion { get; set; }
    [JsonPropertyName("id")] public long? Id { get; set; }
    [JsonPropertyName("channelId")] public int? ChannelId { get; set; }
    [JsonPropertyName("action")] public string? Action { get; set; }
}

public static class PanelProtocol
{
    public const int ProtoVersion = 1;

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive property matching on read;
    /// one shared instance is reused for every call.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    // Panel action name (as the client speaks it) → engine command.
    static readonly Dictionary<string, CommandKind> VideoCommands = new(StringComparer.OrdinalIgnoreCase)
    {
        ["build"] = CommandKind.Build,
        ["rollout"] = CommandKind.Rollout,
        ["dump"] = CommandKind.Dump,
    };

    static readonly Dictionary<string, FrameCensorCommand> VideoCensor = new(StringComparer.OrdinalIgnoreCase)
    {
        ["censor"] = FrameCensorCommand.Censor,
        ["censorOn"] = FrameCensorCommand.CensorOn,
        ["censorOff"] = FrameCensorCommand.CensorOff,
        ["censorPostOn"] = FrameCensorCommand.CensorPostOn,
        ["censorPostOff"] = FrameCensorCommand.CensorPostOff,
        ["forceCensorOff"] = FrameCensorCommand.ForceCensorOff,
        ["censorBothOn"] = FrameCensorCommand.CensorBothOn,
        ["censorBothOff"] = FrameCensorCommand.CensorBothOff,
    };

    /// <summary>
    /// The value is the resulting slate state: "slateOn" gives true, "slateOff" gives false.
    /// </summary>
    static readonly Dictionary<string, bool> VideoSlate = new(StringComparer.OrdinalIgnoreCase)
    {
        ["slateOn"] = true,
        ["slateOff"] = false,
    };

    static readonly Dictionary<string, AudioCommandKind> AudioCommands = new(StringComparer.OrdinalIgnoreCase)
    {
        ["build"] = AudioCommandKind.Build,
        ["dump"] = AudioCommandKind.Dump,
        ["dumpAll"] = AudioCommandKind.DumpAll,
        ["exit"] = AudioCommandKind.Exit,
        ["exitCompress"] = AudioCommandKind.ExitCompress,
        ["exitRollout"] = AudioCommandKind.ExitRollout,
        ["cough"] = AudioCommandKind.Cough,
        ["coughOn"] = AudioCommandKind.CoughOn,
        ["coughOff"] = AudioCommandKind.CoughOff,
        ["coughPostOn"] = AudioCommandKind.CoughPostOn,
        ["coughPostOff"] = AudioCommandKind.CoughPostOff,
        ["censor"] = AudioCommandKind.Censor,
        ["censorOn"] = AudioCommandKind.CensorOn,
        ["censorOff"] = AudioCommandKind.CensorOff,
        ["censorPostOn"] = AudioCommandKind.CensorPostOn,
        ["censorPostOff"] = AudioCommandKind.CensorPostOff,
        ["forceCensorOff"] = AudioCommandKind.ForceCensorOff,
    };

    /// <summary>
    /// Exit sets differ by channel: "rollout" is an exit for video only, while audio uses
    /// "exitRollout"; "build" is an exit in neither.
    /// </summary>
    static readonly HashSet<string> VideoExits = new(StringComparer.OrdinalIgnoreCase) { "rollout", "dump" };
    static readonly HashSet<string> AudioExits = new(StringComparer.OrdinalIgnoreCase)
        { "dump", "dumpAll", "exit", "exitCompress", "exitRollout" };

    /// <summary>
    /// Returns null for malformed JSON or a type mismatch such as a string "id", since both throw
    /// JsonException; the JSON literal null also yields null.
    /// </summary>
    public static PanelClientMessage? Parse(string line)
    {
        try { return JsonSerializer.Deserialize<PanelClientMessage>(line, Json); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// The parameter is typed object, so the runtime type's properties are written, which lets
    /// anonymous objects be sent; "\n" frames the message as one line.
    /// </summary>
    public static string Line(object message) => JsonSerializer.Serialize(message, Json) + "\n";

    /// <summary>
    /// Same serialization as Line but without the newline, for embedding a value rather than
    /// sending a whole message.
    /// </summary>
    public static string ToJson(object value) => JsonSerializer.Serialize(value, Json);

    /// <summary>
    /// Lookup ignores case, so "BUILD" maps to CommandKind.Build; an unknown action returns false
    /// and leaves kind at its default.
    /// </summary>
    public static bool TryMapVideo(string action, out CommandKind kind) => VideoCommands.TryGetValue(action, out kind);
    public static bool TryMapVideoCensor(string action, out FrameCensorCommand cmd) => VideoCensor.TryGetValue(action, out cmd);
    public static bool TryMapVideoSlate(string action, out bool on) => VideoSlate.TryGetValue(action, out on);
    public static bool TryMapAudio(string action, out AudioCommandKind kind) => AudioCommands.TryGetValue(action, out kind);
    /// <summary>
    /// Case-insensitive, e.g. (true, "ExitRollout") is true but (false, "exitRollout") is false.
    /// </summary>
    public static bool IsExitAction(bool isAudio, string action) => (isAudio ? AudioExits : VideoExits).Contains(action);
}
