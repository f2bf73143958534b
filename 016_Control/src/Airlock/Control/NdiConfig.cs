using System.Text.Json;
using System.Text.Json.Nodes;
using Serilog;

namespace Airlock.Control;

/// <summary>
/// The NDI runtime's network configuration, rendered from the settings into an
/// <c>ndi-config.v1.json</c> that the runtime reads from <c>NDI_CONFIG_DIR</c> when it starts. The
/// runtime reads it once, so changes after <see cref="Apply"/> need a restart.
/// </summary>
public static class NdiConfig
{
    /// <summary>Where the rendered config is written: <c>ndi/</c> in the working dir.</summary>
    internal static string ConfigDir => Path.GetFullPath("ndi");

    /// <summary>The NIC adapters the running NDI runtime was configured with.</summary>
    public static List<string> AppliedAdapters { get; private set; } = new();

    private static string _appliedJson = "";

    /// <summary>Write the config and point the runtime at it; call before the runtime initialises.</summary>
    public static void Apply(SettingsDoc s, ILogger log)
    {
        var json = Render(s);
        try
        {
            Directory.CreateDirectory(ConfigDir);
            File.WriteAllText(Path.Combine(ConfigDir, "ndi-config.v1.json"), json);
            Environment.SetEnvironmentVariable("NDI_CONFIG_DIR", ConfigDir);
            _appliedJson = json;
            AppliedAdapters = new List<string>(s.NdiAdapters ?? new List<string>());
        }
        catch (Exception ex) { log.Warning(ex, "NDI config could not be written to {Dir}", ConfigDir); }
    }

    /// <summary>True when the settings now render differently from what the runtime started with.</summary>
    public static bool RestartRequired(SettingsDoc s) => Render(s) != _appliedJson;

    /// <summary>The effective NDI runtime config for these settings.</summary>
    public static string Render(SettingsDoc s)
    {
        var n = s.Ndi;
        var ndi = new JsonObject
        {
            ["networks"] = new JsonObject { ["ips"] = n?.ExtraIps ?? "", ["discovery"] = n?.Discovery ?? "" },
            ["groups"] = new JsonObject { ["send"] = n?.SendGroups ?? "", ["recv"] = n?.RecvGroups ?? "" },
            ["adapters"] = new JsonObject { ["allowed"] = new JsonArray((s.NdiAdapters ?? new List<string>()).Select(a => (JsonNode?)a).ToArray()) },
            ["rudp"] = SendRecv(n?.RudpSend, n?.RudpRecv),
            ["tcp"] = SendRecv(n?.TcpSend, n?.TcpRecv),
            ["unicast"] = SendRecv(n?.UnicastSend, n?.UnicastRecv),
            ["multicast"] = new JsonObject
            {
                ["send"] = new JsonObject
                {
                    ["enable"] = n?.MulticastSend ?? false,
                    ["ttl"] = n?.MulticastSendTtl ?? 1,
                    ["netmask"] = n?.MulticastSendNetmask ?? "",
                    ["netprefix"] = n?.MulticastSendNetprefix ?? "",
                },
                ["recv"] = new JsonObject
                {
                    ["enable"] = n?.MulticastRecv ?? false,
                    ["subnets"] = new JsonArray((n?.MulticastSubnets ?? new List<string>()).Select(a => (JsonNode?)a).ToArray()),
                },
            },
        };
        // Advanced JSON is merged in last, so it can override any rendered key.
        if (!string.IsNullOrWhiteSpace(n?.AdvancedJson))
        {
            try
            {
                if (JsonNode.Parse(n.AdvancedJson) is JsonObject extra)
                    foreach (var (key, value) in extra.ToList()) { extra.Remove(key); ndi[key] = value; }
            }
            catch (JsonException) { /* invalid advanced JSON is ignored */ }
        }
        return new JsonObject { ["ndi"] = ndi }.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>Unset transports keep the runtime's default (on).</summary>
    private static JsonObject SendRecv(bool? send, bool? recv) => new()
    {
        ["send"] = new JsonObject { ["enable"] = send ?? true },
        ["recv"] = new JsonObject { ["enable"] = recv ?? true },
    };
}
