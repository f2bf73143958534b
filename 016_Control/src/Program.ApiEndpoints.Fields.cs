using Airlock.Control;
using Airlock.Control.Redundancy;

partial class Program
{
    // The values ApiEndpoints' route handlers capture, set by Program.cs when it creates the instance.
    private sealed partial class ApiEndpoints
    {
        public Db db = null!;
        public ChannelManager channels = null!;
        public ChannelLockService locks = null!;
        public AuditService audit = null!;
        public ConfigChangeBus bus = null!;
    }
}
