using Airlock.Control;
using Airlock.Control.Redundancy;

partial class Program
{
    // The values the ServerHandlers route handlers capture, set by Program.cs when it creates the instance.
    private sealed partial class ServerHandlers
    {
        public Db db = null!;
        public AuditService audit = null!;
        public ConfigChangeBus bus = null!;
        public DataReceiverManager receivers = null!;
        public DataRouteManager routes = null!;
        public ChannelManager channels = null!;
        public ChannelCommandGate commandGate = null!;
        public LicenseService license = null!;
        public RedundancyService redundancy = null!;
        public WebApplication app = null!;
        public SyncClient syncClient = null!;
        public SyncServer syncServer = null!;
    }
}
