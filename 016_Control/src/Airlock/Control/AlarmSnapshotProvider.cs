namespace Airlock.Control;

/// <summary>
/// The single shared source of this runtime's current alarms as <see cref="ActiveAlarm"/>
/// records — channel runtime alarms, audio-delay alarms, encode/decode alarms and audio device
/// failures, merged in one place so no consumer re-implements the merge.
/// </summary>
public sealed class AlarmSnapshotProvider(ChannelManager channels, AudioDelayService audioDelay, Db db, AudioEncodeService? audioEncode = null, AudioDecodeService? audioDecode = null, VideoDecodeService? videoDecode = null, EncodeService? videoEncode = null, Airlock.AudioIo.AudioIoRegistry? audioIo = null)
{
    /// <summary>
    /// The current alarms. Channel runtime and audio-delay alarms carry their channel id; encode,
    /// decode and audio device alarms are reported under channel 0 with their own name.
    /// </summary>
    public IReadOnlyList<ActiveAlarm> Snapshot()
    {
        var list = new List<ActiveAlarm>();
        // Iterate the stable-Id map — never positional order. Within one channel the alarms
        // stay in the order the runtime reports them.
        foreach (var (id, ch) in channels.Channels.OrderBy(kv => kv.Key))
            foreach (var (code, since) in ch.ActiveAlarmsWithSince)
                list.Add(Entry(id, ch.Name, code, since));
        // Only enabled audio channels are checked, in id order. Each one can add both a down alarm
        // and a silence alarm.
        foreach (var doc in db.Channels.Find(c => c.Kind == ChannelKind.Audio && c.Enabled).OrderBy(c => c.Id))
        {
            var st = audioDelay.Status(doc.Id);
            if (st.Alarm)
                list.Add(Entry(doc.Id, doc.Name, "ALARM_AUDIO_DOWN", st.AlarmSinceUtc ?? DateTime.UtcNow));
            if (st.SilenceActive)
                list.Add(Entry(doc.Id, doc.Name, "ALARM_AUDIO_SILENCE", st.SilenceSinceUtc ?? DateTime.UtcNow));
        }
        // The producer's id is discarded; these alarms are keyed on channel 0, so two producers
        // that report the same name and code share one overlay key.
        foreach (var (id, channelName, code, since) in audioEncode?.ActiveAlarms() ?? Array.Empty<(int, string, string, DateTime)>())
            list.Add(Entry(0, channelName, code, since));
        foreach (var (id, channelName, code, since) in videoEncode?.ActiveAlarms() ?? Array.Empty<(int, string, string, DateTime)>())
            list.Add(Entry(0, channelName, code, since));
        foreach (var (id, channelName, code, since) in audioDecode?.ActiveAlarms() ?? Array.Empty<(int, string, string, DateTime)>())
            list.Add(Entry(0, channelName, code, since));
        foreach (var (id, channelName, code, since) in videoDecode?.ActiveAlarms() ?? Array.Empty<(int, string, string, DateTime)>())
            list.Add(Entry(0, channelName, code, since));
        // Device alarms all use one code, so the device name is the only part of the key that
        // tells them apart.
        if (audioIo is not null)  // audio capture/playout devices that failed to open
            foreach (var (name, _, since) in audioIo.Failures(db.AudioIo.FindAll()))
                list.Add(Entry(0, name, "ALARM_AUDIO_IO_LOST", since));
        return list;
    }

    private static ActiveAlarm Entry(int channel, string name, string code, DateTime sinceUtc)
    {
        // Friendly name, category and severity come from the catalog by code, so a producer cannot
        // override them.
        var info = AlarmCatalog.Get(code);
        return new ActiveAlarm(channel, name, code, info.FriendlyName, AlarmCatalog.CategoryKey(info.Category), info.Severity, sinceUtc);
    }
}
