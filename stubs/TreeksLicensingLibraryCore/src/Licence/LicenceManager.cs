// A stand-in for the licensing library (stubs/TreeksLicensingLibraryCore). It holds no licence and
// has no licence server: every activation, licence string and trial request is refused, whatever
// the serial, e-mail, settings or date.
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using TreeksLicensingLibraryCore.Licence.Common;
using TreeksLicensingLibraryCore.Licence.Common.Callbacks;

namespace TreeksLicensingLibraryCore.Licence;

public sealed class LicenceManager
{
    private const string Refusal = "invalid: no licence can be issued by this licensing library stand-in";

    private readonly LicenceMessageCallback? _onMessage;

    /// <param name="initData">The product's initialisation data; the stand-in keeps no use for it.</param>
    public LicenceManager(byte[] initData, LicenceMessageCallback? onMessage = null)
    {
        _onMessage = onMessage;
        HardwareId = ComputeHardwareId();
    }

    /// <summary>This machine's identity: a hash over the host name and the physical addresses of
    /// its network interfaces.</summary>
    public string HardwareId { get; }

    /// <summary>The stored licence; the stand-in never has one.</summary>
    public LicenceInfo? LoadStoredLicence() => null;

    public string ActivateSerial(string serial) => Refuse("serial activation");

    public string RegisterLicenceString(string licence) => Refuse("licence string");

    public string RequestTrial(string email) => Refuse("trial request");

    /// <summary>Nothing is stored, so there is nothing to remove.</summary>
    public string Deactivate() => "no licence registered";

    private string Refuse(string what)
    {
        var message = what + " refused — " + Refusal;
        _onMessage?.Invoke(message);
        return message;
    }

    private static string ComputeHardwareId()
    {
        var sb = new StringBuilder(Environment.MachineName);
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces()
                         .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                         .OrderBy(n => n.Name, StringComparer.Ordinal))
                sb.Append('|').Append(nic.GetPhysicalAddress());
        }
        catch (NetworkInformationException) { }
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString())))[..16];
    }
}
