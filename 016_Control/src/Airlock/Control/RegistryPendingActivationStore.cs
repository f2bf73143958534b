using Microsoft.Win32;

namespace Airlock.Control;

/// <summary>
/// The serial an installer left for activation at first start, in the registry value
/// HKLM\SOFTWARE\Airlock\PendingSerial. Hosts without a registry have none.
/// </summary>
public sealed class RegistryPendingActivationStore : IPendingActivationStore
{
    private const string KeyPath = @"SOFTWARE\Airlock";
    private const string ValueName = "PendingSerial";

    public string Load()
    {
        if (!OperatingSystem.IsWindows()) return null;
        using var key = Registry.LocalMachine.OpenSubKey(KeyPath);
        return key?.GetValue(ValueName) as string;
    }

    public void Clear()
    {
        if (!OperatingSystem.IsWindows()) return;
        using var key = Registry.LocalMachine.OpenSubKey(KeyPath, writable: true);
        key?.DeleteValue(ValueName, throwOnMissingValue: false);
    }
}
