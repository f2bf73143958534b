/*
 * Declares the shared services and callbacks that the route handlers read, each as a public field.
 * The `null!` initialisers only silence nullable warnings, so every field holds null until it is
 * assigned.
 */
using Airlock.Control;
using Airlock.Control.Redundancy;

partial class Program
{
    // The values Handlers' route handlers capture, set by Program.cs when it creates the instance.
    private sealed partial class Handlers
    {
        public Db db = null!;
        public AuditService audit = null!;
        public ConfigChangeBus bus = null!;
        public WebApplication app = null!;
        public LicenseService license = null!;
        public AlarmOverlayService alarmOverlay = null!;
        public ChannelManager channels = null!;
        public LwrpDeviceManager lwrp = null!;
        public LwrpStore lwrpStore = null!;
        public LwrpGpoDriver gpoDriver = null!;
        public LwrpSnakeEngine snake = null!;
        public ChannelLockService locks = null!;
        /// <summary>
        /// A callback that takes an int. Unlike the service fields it is a delegate, so invoking it
        /// before assignment throws instead of returning null.
        /// </summary>
        public Action<int> ReevaluateDoubleProcessing = null!;
    }
}
