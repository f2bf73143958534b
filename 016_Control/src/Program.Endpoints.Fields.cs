using Airlock.Control;
using Airlock.Control.Redundancy;

partial class Program
{
    // The values Endpoints' route handlers capture, set by Program.cs when it creates the instance.
    private sealed partial class Endpoints
    {
        public Db db = null!;
        public ChannelManager channels = null!;
        public ChannelLockService locks = null!;
        public AuditService audit = null!;
        public ConfigChangeBus bus = null!;
    }
}
