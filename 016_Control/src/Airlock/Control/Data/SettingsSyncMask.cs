using System.Reflection;

namespace Airlock.Control.Data;

/// <summary>
/// Applies the primary's settings to this node's: every setting is taken over except the
/// redundancy-behaviour ones (redundancy, takeover and failback flags), which stay this node's own.
/// </summary>
public static class SettingsSyncMask
{
    private static readonly PropertyInfo[] Synced = typeof(SettingsDoc)
        .GetProperties(BindingFlags.Public | BindingFlags.Instance)
        .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0 && !IsLocal(p.Name))
        .ToArray();

    private static bool IsLocal(string name) =>
        name == "Id"
        || name.StartsWith("Redundancy", StringComparison.Ordinal)
        || name.Contains("Takeover", StringComparison.Ordinal)
        || name.Contains("Failback", StringComparison.Ordinal);

    public static void Apply(SettingsDoc current, SettingsDoc incoming)
    {
        foreach (var p in Synced) p.SetValue(current, p.GetValue(incoming));
    }
}
