/*
 * Gives callers channel, audio, encoder and alarm reads and commands by passing each straight to
 * the HostBindings of a ScriptingEngine; every method goes through the Host property, so whichever
 * is called first does the setup.
 */
using Airlock.Control;
using Airlock.Engine;
using Airlock.Scripting;

internal partial class Program
{
    private sealed partial class ScriptHostBindings
    {
        private HostBindings? host;

        /// <summary>
        /// The calls <see cref="InitScriptHost"/> binds over the services held above, built on
        /// first use (the fields are set one by one after construction).
        /// </summary>
        private HostBindings Host
        {
            get
            {
                // The services are read only on this first call; later calls reuse the cached host
                // without running InitScriptHost again.
                if (host == null)
                {
                    var scripting = new ScriptingEngine();
                    InitScriptHost(scripting, sp, ch, database, audioDelay, encode, auditSvc);
                    // The engine's Host is read only after InitScriptHost has run, and the !
                    // treats it as set.
                    host = scripting.Host!;
                }
                return host;
            }
        }

        public ChannelInfo? GetChannel(int id) => Host.Channel(id);
        public IReadOnlyList<ChannelInfo> ListChannels() => Host.Channels();
        public bool SetFreeze(int id) => Host.SetFreeze(id);
        public bool AudioCommand(int id, AudioCommandKind kind, string principal) => Host.AudioCommand(id, kind, principal);
        public AudioInfo? GetAudio(int id) => Host.Audio(id);
        public bool EncoderEnable(int id, string principal) => Host.EncoderEnable(id, principal);
        public bool EncoderDisable(int id, string principal) => Host.EncoderDisable(id, principal);
        public bool EncoderReconfigure(int id, string principal) => Host.EncoderReconfigure(id, principal);
        public EncoderInfo? GetEncoder(int id) => Host.Encoder(id);
        /// <summary>
        /// action and durationSec pass through unchecked; the host decides what they mean.
        /// </summary>
        public bool AudioEncoderCue(int id, string action, int durationSec, string principal) =>
            Host.AudioEncoderCue(id, action, durationSec, principal);
        public IReadOnlyList<string> Alarms(int id) => Host.Alarms(id);
    }
}
