using System.Collections.Generic;

namespace Airlock.Engine;

/// <summary>What the controller asks a channel to do.</summary>
public enum CommandKind { Cut, Cancel, Build, Rollout, Dump, Trigger }

/// <summary>A trigger's identity plus the overrides that make it concrete.</summary>
public sealed record TriggerRequest(string TemplateId, IReadOnlyDictionary<string, string>? Overrides = null,
    bool InsertAtInput = false);

/// <summary>
/// A default(ChannelCommand) skips these parameter defaults and leaves Source and Principal null.
/// </summary>
public readonly record struct ChannelCommand(CommandKind Kind, TriggerRequest? Trigger = null,
    string Source = "unknown", string Principal = "unknown");
