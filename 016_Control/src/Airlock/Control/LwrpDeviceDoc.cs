/*
 * Stores one LWRP device's connection settings: address, port (93 by default), enabled flag and
 * optional password. It also stores a capabilities snapshot, which From fills by copying a probed
 * LwrpCapabilities' version strings and source, destination, GPI and GPO counts.
 */
using Airlock.Lwrp;

namespace Airlock.Control;

public class LwrpDeviceDoc
{
    public string? Password { get; set; }
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string IpAddress { get; set; } = "";
    public int Port { get; set; } = 93;
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// Starts as an empty caps object, with null strings and zero counts, so Caps is never null
    /// before a probe fills it.
    /// </summary>
    public LwrpDeviceCaps Caps { get; set; } = new LwrpDeviceCaps();
}

public class LwrpDeviceCaps
{
    public string? LwrpVersion { get; set; }
    public string? DeviceName { get; set; }
    public string? SystemVersion { get; set; }
    public int Nsrc { get; set; }
    public int Ndst { get; set; }
    public int Ngpi { get; set; }
    public int Ngpo { get; set; }
    public static LwrpDeviceCaps From(LwrpCapabilities c) => new() {
        LwrpVersion = c.LwrpVersion, DeviceName = c.DeviceName, SystemVersion = c.SystemVersion,
        Nsrc = c.Nsrc, Ndst = c.Ndst, Ngpi = c.Ngpi, Ngpo = c.Ngpo };
}
