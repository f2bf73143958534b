namespace Airlock.Control;

/// <summary>
/// Shared validation/normalization for data-I/O configuration.
/// Returns an error message, or null when valid; missing ids are generated here.
/// </summary>
public static class DataChannelValidation
{
    /// <summary>slot 0-255, kind must be tcpServer / udpServer, port 1-65535,
    /// framing raw/lines, bindAddress empty or an IP address, and the port
    /// unique per kind among enabled rows. A missing id is generated.</summary>
    public static string? ValidateInputs(List<DataChannelInputDoc> inputs)
    {
        // Rows are checked in order and the first bad row's message is returned; ids on earlier
        // rows may already have been filled in by then.
        foreach (var d in inputs)
        {
            if (d.Slot is < 0 or > 255) return "dataInputs slot must be 0..255";
            if (d.Kind is not ("tcpServer" or "udpServer")) return "dataInputs kind must be tcpServer | udpServer";
            if (d.Port is < 1 or > 65535) return "dataInputs port must be 1..65535";
            if (d.Framing is not ("raw" or "lines")) return "dataInputs framing must be raw | lines";
            if (!string.IsNullOrEmpty(d.BindAddress)
                && !System.Net.IPAddress.TryParse(d.BindAddress, out _))
                return "dataInputs bindAddress must be a local IPv4 address (empty = all adapters)";
            // Ids are the first 8 hex digits of a new GUID, so an empty or null id is replaced but
            // an existing one is kept as given.
            if (string.IsNullOrEmpty(d.Id)) d.Id = Guid.NewGuid().ToString("n")[..8];
        }
        // Only enabled rows must have distinct ports, and only within one kind: tcpServer 5000 and
        // udpServer 5000 may coexist.
        if (inputs.Where(d => d.Enabled)
                  .GroupBy(d => (d.Kind, d.Port)).Any(g => g.Count() > 1))
            return "dataInputs ports must be unique per kind";
        return null;
    }

    /// <summary>kind must be udpEndpoint / tcpClient / tcpServer, port 1-65535,
    /// slot 0-255 or -1 (all), host non-empty for udpEndpoint and tcpClient,
    /// unique tcpServer port among enabled rows. A missing id is
    /// generated.</summary>
    public static string? ValidateOutputs(List<DataChannelOutputDoc> outputs)
    {
        foreach (var d in outputs)
        {
            // Slot -1 means the output carries every slot.
            if (d.Slot is < -1 or > 255) return "dataOutputs slot must be -1 (all) or 0..255";
            if (d.Kind is not ("udpEndpoint" or "tcpClient" or "tcpServer")) return "dataOutputs kind must be udpEndpoint | tcpClient | tcpServer";
            if (d.Port is < 1 or > 65535) return "dataOutputs port must be 1..65535";
            // A tcpServer output needs no host, so an empty host is accepted for it.
            if ((d.Kind is "udpEndpoint" or "tcpClient") && string.IsNullOrWhiteSpace(d.Host))
                return $"dataOutputs host required for {d.Kind}";
            if (string.IsNullOrEmpty(d.Id)) d.Id = Guid.NewGuid().ToString("n")[..8];
        }
        // Only enabled tcpServer outputs are checked for clashing ports; udpEndpoint and tcpClient
        // rows may share a port.
        if (outputs.Where(d => d.Enabled && d.Kind == "tcpServer")
                   .GroupBy(d => d.Port).Any(g => g.Count() > 1))
            return "dataOutputs tcpServer ports must be unique";
        return null;
    }
}
