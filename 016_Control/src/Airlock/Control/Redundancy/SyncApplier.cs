/*
 * Applies configuration replicated from another node to the local LiteDB store, then brings
 * running engines in line through SyncApplierHooks. A full snapshot and a single-collection
 * mutation both take the same lock before routing each collection through
 * ApplyCollectionLockedAsync. Most collections are replaced wholesale and followed by a reconcile
 * hook. Channels, encoders and decoders are first compared row by row with their previous state,
 * so each changed row gets a live update, a reconfigure, an enable or a disable. An audit record
 * is written only after the whole apply returns without throwing.
 */
using Airlock.Control.Data;
using LiteDB;
using Serilog;

namespace Airlock.Control.Redundancy;

public sealed class SyncApplier
{
    // Fields that only alert selection changes — pushed to live engines instead of tearing the runtime down,
    // so a group rename / alert reassignment doesn't interrupt the stream or audio pipeline. Anything else on
    // a ChannelDoc is still a full runtime restart.
    private static readonly string[] LiveApplyFields = new[]
    {
        "Name", "AlertGroupIds", "AlarmAlertGroupIds", "AudioProcessing", "SilenceDetect", "Scte",
        "DelayLicenseAssigned", "EncodeLicenseAssigned", "LockToChannelId",
    };

    private readonly Db _db;
    private readonly SyncApplierHooks _hooks;
    private readonly AuditService _audit;
    private readonly ILogger _log;
    /// <summary>
    /// Single-permit semaphore that serializes snapshot and per-collection applies, so two writers
    /// never interleave the delete-then-upsert of ReplaceRaw or the before/after diffs below.
    /// </summary>
    private readonly SemaphoreSlim _applyLock = new(1, 1);

    public SyncApplier(Db db, SyncApplierHooks hooks, AuditService audit, ILogger log)
    {
        _db = db; _hooks = hooks; _audit = audit; _log = log;
    }

    /// Import a full snapshot (history fetch / reconnect). Applies in dependency order, live-reconciling enable flags.
    public async Task ApplySnapshotAsync(BsonDocument snapshot, string sourceLabel)
    {
        // The lock is held across every collection in the snapshot, so a journal mutation arriving
        // mid-import waits until the import is finished.
        await _applyLock.WaitAsync();
        try
        {
            // Throws if the snapshot has no "collections" document; the lock is still released by
            // the finally block.
            var collections = snapshot["collections"].AsDocument;
            // Iteration follows SyncCollections.ApplyOrder, not the snapshot's key order.
            // Collections missing from the snapshot are left untouched rather than emptied, and
            // snapshot keys not in ApplyOrder are never applied.
            foreach (var c in SyncCollections.ApplyOrder)
            {
                if (!collections.TryGetValue(c, out var v)) continue;
                await ApplyCollectionLockedAsync(c, v.AsArray);
            }
            // The count recorded is the number of keys in the snapshot, which can differ from the
            // number of collections actually applied.
            _audit.Write(0, "SYNC_SNAPSHOT_APPLIED", "sync", sourceLabel, $"{{\"collections\":{collections.Keys.Count}}}");
        }
        finally { _applyLock.Release(); }
    }

    /// Apply one mutation from the journal (or the relay).
    public async Task ApplyCollectionAsync(string name, BsonArray docs, string sourceLabel)
    {
        // The replication check runs before the lock is taken. A refused collection returns
        // without an audit entry and without waiting behind a running apply.
        if (!SyncCollections.IsSynced(name)) { _log.Warning("sync apply refused for non-replicated collection {Collection}", name); return; }
        await _applyLock.WaitAsync();
        try
        {
            await ApplyCollectionLockedAsync(name, docs);
            // docs.Count is read after the apply; the fills branches only rewrite fields in place,
            // so the count is unchanged.
            _audit.Write(0, "SYNC_APPLY", "sync", sourceLabel, $"{{\"collection\":\"{name}\",\"docs\":{docs.Count}}}");
        }
        finally { _applyLock.Release(); }
    }

    /// <summary>
    /// Caller must already hold _applyLock. The name selects how strongly the runtime reacts, from
    /// no hook at all (audioIo, default) through a reconcile hook to per-row lifecycle decisions.
    /// </summary>
    private async Task ApplyCollectionLockedAsync(string name, BsonArray docs)
    {
        switch (name)
        {
            case "settings":
                ApplySettings(docs);
                break;

            case "channels":
                await ApplyChannelsAsync(docs);
                break;

            case "dataReceivers":
                ReplaceRaw(name, docs);
                _hooks.ReconcileDataReceivers();
                break;

            case "dataRoutes":
                ReplaceRaw(name, docs);
                _hooks.ReconcileDataRoutes();
                break;

            case "videoEncoders":
                await ApplyVideoEncodersAsync(docs);
                break;

            case "audioEncoders":
                await ApplyAudioEncodersAsync(docs);
                break;

            case "audioDecoders":
                await ApplyAudioDecodersAsync(docs);
                break;

            case "videoDecoders":
                await ApplyVideoDecodersAsync(docs);
                break;

            case "lwrpDevices": case "lwrpGpiMappings": case "lwrpGpoMappings": case "lwrpRoutingRules":
                ReplaceRaw(name, docs);
                _hooks.ReconcileLwrp();
                break;

            case "audioIo":
                ReplaceRaw(name, docs);
                break;

            case "scripts":
                ReplaceRaw(name, docs);
                _hooks.ScriptsChanged();
                break;

            case "fills":
                // The incoming Path is replaced by the value LocalFillPath returns for the
                // document's _id, so the stored row carries this node's path. The BsonArray is
                // modified in place before it is stored.
                foreach (var d in docs)
                {
                    var doc = d.AsDocument;
                    doc["Path"] = _hooks.LocalFillPath(doc["_id"].AsString);
                }
                ReplaceRaw(name, docs);
                break;

            case "audioFills":
                foreach (var d in docs)
                {
                    var doc = d.AsDocument;
                    doc["Path"] = _hooks.LocalAudioFillPath(doc["_id"].AsString);
                }
                ReplaceRaw(name, docs);
                break;

            default:
                ReplaceRaw(name, docs);
                break;
        }
    }

    // --- helpers ---

    private void ReplaceRaw(string name, BsonArray docs)
    {
        // Mirror semantics: rows whose _id is absent from docs are deleted and every incoming row
        // is upserted. An empty array therefore deletes every row in the collection.
        var col = _db.Database.GetCollection(name);
        var keep = new HashSet<BsonValue>(docs.Select(d => d.AsDocument["_id"]));
        // ToList snapshots the rows before deleting, so the collection is not modified while
        // FindAll is still being enumerated.
        foreach (var existing in col.FindAll().ToList())
        {
            if (!keep.Contains(existing["_id"])) col.Delete(existing["_id"]);
        }
        // If two incoming documents share an _id, the later upsert wins.
        foreach (var d in docs) col.Upsert(d.AsDocument);
    }

    private void ApplySettings(BsonArray docs)
    {
        // Only the first document is used; an empty array leaves settings unchanged.
        var first = docs.FirstOrDefault();
        if (first is null) return;
        var incoming = _db.Database.Mapper.ToObject<SettingsDoc>(first.AsDocument);
        var current = _db.GetSettings();
        // Redundancy-behaviour flags (auto-takeover, etc.) are this node's own decision — keep them local.
        SettingsSyncMask.Apply(current, incoming);
        // The local document, with masked incoming fields merged into it, is what gets stored, not
        // the incoming one.
        _db.Settings.Upsert(current);
    }

    private async Task ApplyChannelsAsync(BsonArray docs)
    {
        var mapper = _db.Database.Mapper;
        // ToDictionary throws ArgumentException on duplicate Ids, which aborts the apply before
        // any channel is touched.
        var incoming = docs.Select(d => mapper.ToObject<ChannelDoc>(d.AsDocument)).ToList();
        var incomingById = incoming.ToDictionary(c => c.Id);

        var existing = _db.Channels.FindAll().ToDictionary(c => c.Id);

        // channels removed on master
        foreach (var (id, cur) in existing)
        {
            // Removals are handled before upserts, so a deleted channel's runtime is stopped
            // before anything else can reuse its resources.
            if (!incomingById.ContainsKey(id))
            {
                await TearDownAsync(cur);
                _db.Channels.Delete(id);
                _log.Information("sync: channel {Id} removed (deleted on master)", id);
            }
        }

        // Ordering by Id makes the hook call sequence deterministic for a given input.
        foreach (var doc in incoming.OrderBy(d => d.Id))
        {
            existing.TryGetValue(doc.Id, out var cur);

            // An unchanged row causes no hook call at all. New rows (cur null) always fall
            // through.
            if (cur is not null && Same(mapper, cur, doc)) continue;

            // Live-apply path: names, alert selection, and per-channel processing toggles only — push
            // these to the running engines without restarting the runtime, so a group rename doesn't
            // interrupt the stream or audio pipeline.
            var liveOnly = cur is not null && cur.Kind == doc.Kind && Same(mapper, cur, doc, LiveApplyFields);

            // A kind switch, for example Audio to Video, stops the old runtime first. The audio
            // branch below then sees cur.Kind differing and calls AudioEnable rather than
            // AudioReconfigure.
            if (cur is not null && cur.Kind != doc.Kind) await TearDownAsync(cur);

            // The row is stored before any hook runs, so enable/reconfigure code that reads the
            // channel from the database sees the new values.
            _db.Channels.Upsert(doc);

            if (liveOnly)
            {
                // Every live field is pushed, changed or not. DelayLicenseAssigned and
                // EncodeLicenseAssigned are ignored by the comparison but have no setter here, so
                // a change to only those is just persisted.
                _hooks.SetChannelName(doc.Id, doc.Name);
                _hooks.SetAlertGroups(doc.Id, doc.AlertGroupIds);
                _hooks.SetAlarmAlertGroups(doc.Id, doc.AlarmAlertGroupIds);
                _hooks.SetSilenceDetect(doc.Id, doc.SilenceDetect);
                _hooks.SetSctePolicy(doc.Id, doc.Scte);
                _hooks.SetLockedTo(doc.Id, doc.LockToChannelId);
                if (doc.Kind == ChannelKind.Audio)
                {
                    // AudioProcessing only lives on the engine for audio channels; for video channels it
                    // belongs to the encoder instead.
                    _hooks.SetAudioProcessing(doc.Id, doc.AudioProcessing);
                }
                continue;
            }

            // The runtime reads encoder/decoder docs at enable time only, so a Settings/per-channel-override
            // change has to bounce a running pipeline. A disabled channel's docs are already persisted;
            // the next enable picks them up.
            if (doc.Kind == ChannelKind.Audio)
            {
                // Examples: doc disabled gives AudioDisable whatever cur was; cur enabled audio
                // with doc enabled gives AudioReconfigure; a new channel or one previously
                // disabled gives AudioEnable.
                if (!doc.Enabled) await _hooks.AudioDisable(doc.Id);
                else if (cur is not null && cur.Enabled && cur.Kind == ChannelKind.Audio) await _hooks.AudioReconfigure(doc.Id);
                else _hooks.AudioEnable(doc.Id);
            }
            else
            {
                // Video channels take this call whatever doc.Enabled says.
                _hooks.RestartVideoRuntime(doc.Id);
            }
        }

        // Lock membership may have changed for a running channel.
        _hooks.LocksChanged();
    }

    // The encode/audio-encode runtimes read their docs at enable time only. So a Settings/per-channel-override
    // edit has to keep the row in sync AND bounce the affected running runtimes; the reconciles at the end
    // pick up added / removed rows.

    private async Task ApplyVideoEncodersAsync(BsonArray docs)
    {
        var mapper = _db.Database.Mapper;
        // The previous rows must be read before ReplaceRaw overwrites them, or every row would
        // compare equal to itself.
        var before = _db.VideoEncoders.FindAll().ToDictionary(e => e.Id);
        var incoming = docs.Select(d => mapper.ToObject<VideoEncoderDoc>(d.AsDocument)).ToList();
        ReplaceRaw("videoEncoders", docs);
        var incomingIds = incoming.Select(e => e.Id).ToHashSet();

        foreach (var (id, cur) in before)
        {
            // Only rows that were enabled need a disable; a deleted disabled encoder has no
            // runtime.
            if (!incomingIds.Contains(id) && cur.Enabled) await _hooks.EncodeDisable(id); // deleted on master
        }
        foreach (var doc in incoming.OrderBy(d => d.Id))
        {
            before.TryGetValue(doc.Id, out var cur);
            // Null fields are stripped on both sides first, so a field that is null on one side
            // and absent on the other does not count as a change.
            bool changed = cur is null || StripNulls(mapper.ToDocument(cur)).CompareTo(
                                          StripNulls(mapper.ToDocument(doc))) != 0;
            if (!changed) continue;
            // AudioProcessing-only drift: push into the running encoder, skip the bounce.
            if (cur is not null && cur.Enabled && doc.Enabled && SameExceptAudioProcessing(mapper, cur, doc))
            {
                _hooks.EncodeAudioProc(doc.Id, doc.Config?.AudioProcessing);
            }
            else if (!doc.Enabled) { if (cur is not null && cur.Enabled) await _hooks.EncodeDisable(doc.Id); }
            else if (cur is not null && cur.Enabled) await _hooks.EncodeReconfigure(doc.Id);
            else _hooks.EncodeEnable(doc.Id);
        }
        // Runs after every apply, even when no row changed, so added and removed rows are picked
        // up.
        _hooks.ReconcileDataChannels();
    }

    private static bool SameExceptAudioProcessing(BsonMapper mapper, VideoEncoderDoc a, VideoEncoderDoc b)
    {
        // StripNulls returns new documents, so removing AudioProcessing below never alters the
        // mapped docs.
        var da = StripNulls(mapper.ToDocument(a));
        var db = StripNulls(mapper.ToDocument(b));
        // Only Config.AudioProcessing is ignored; a top-level field of the same name would still
        // be compared.
        if (da.TryGetValue("Config", out var cfgA) && cfgA.IsDocument) cfgA.AsDocument.Remove("AudioProcessing");
        if (db.TryGetValue("Config", out var cfgB) && cfgB.IsDocument) cfgB.AsDocument.Remove("AudioProcessing");
        return da.CompareTo(db) == 0;
    }

    private async Task ApplyAudioEncodersAsync(BsonArray docs)
    {
        var mapper = _db.Database.Mapper;
        var before = _db.AudioEncoders.FindAll().ToDictionary(e => e.Id);
        var incoming = docs.Select(d => mapper.ToObject<AudioEncoderDoc>(d.AsDocument)).ToList();
        ReplaceRaw("audioEncoders", docs);
        var incomingIds = incoming.Select(e => e.Id).ToHashSet();

        foreach (var (id, cur) in before)
        {
            // Same decision ladder as ApplyVideoEncodersAsync, driven by the AudioEncode hooks.
            if (!incomingIds.Contains(id) && cur.Enabled) await _hooks.AudioEncodeDisable(id);
        }
        foreach (var doc in incoming.OrderBy(d => d.Id))
        {
            before.TryGetValue(doc.Id, out var cur);
            bool changed = cur is null || StripNulls(mapper.ToDocument(cur)).CompareTo(
                                          StripNulls(mapper.ToDocument(doc))) != 0;
            if (!changed) continue;
            if (cur is not null && cur.Enabled && doc.Enabled && SameExceptAudioProcessing(mapper, cur, doc))
            {
                _hooks.AudioEncodeAudioProc(doc.Id, doc.Config?.AudioProcessing);
            }
            else if (!doc.Enabled) { if (cur is not null && cur.Enabled) await _hooks.AudioEncodeDisable(doc.Id); }
            else if (cur is not null && cur.Enabled) await _hooks.AudioEncodeReconfigure(doc.Id);
            else _hooks.AudioEncodeEnable(doc.Id);
        }
        _hooks.ReconcileDataChannels();
    }

    private async Task ApplyAudioDecodersAsync(BsonArray docs)
    {
        var mapper = _db.Database.Mapper;
        var before = _db.AudioDecoders.FindAll().ToDictionary(d => d.Id);
        var incoming = docs.Select(d => mapper.ToObject<AudioDecoderDoc>(d.AsDocument)).ToList();
        ReplaceRaw("audioDecoders", docs);
        var incomingIds = incoming.Select(d => d.Id).ToHashSet();

        foreach (var (id, cur) in before)
        {
            // Same decision ladder as the encoders, driven by the AudioDecode hooks.
            if (!incomingIds.Contains(id) && cur.Enabled) await _hooks.AudioDecodeDisable(id);
        }
        foreach (var doc in incoming.OrderBy(d => d.Id))
        {
            before.TryGetValue(doc.Id, out var cur);
            bool changed = cur is null || StripNulls(mapper.ToDocument(cur)).CompareTo(
                                          StripNulls(mapper.ToDocument(doc))) != 0;
            if (!changed) continue;
            if (cur is not null && cur.Enabled && doc.Enabled && SameExceptAudioProcessing(mapper, cur, doc))
            {
                _hooks.AudioDecodeAudioProc(doc.Id, doc.Config?.AudioProcessing);
            }
            else if (!doc.Enabled) { if (cur is not null && cur.Enabled) await _hooks.AudioDecodeDisable(doc.Id); }
            else if (cur is not null && cur.Enabled) await _hooks.AudioDecodeReconfigure(doc.Id);
            else _hooks.AudioDecodeEnable(doc.Id);
        }
        _hooks.ReconcileDataChannels();
    }

    private async Task ApplyVideoDecodersAsync(BsonArray docs)
    {
        var mapper = _db.Database.Mapper;
        var before = _db.VideoDecoders.FindAll().ToDictionary(d => d.Id);
        var incoming = docs.Select(d => mapper.ToObject<VideoDecoderDoc>(d.AsDocument)).ToList();
        ReplaceRaw("videoDecoders", docs);
        var incomingIds = incoming.Select(d => d.Id).ToHashSet();

        foreach (var (id, cur) in before)
        {
            if (!incomingIds.Contains(id) && cur.Enabled) await _hooks.VideoDecodeDisable(id);
        }
        foreach (var doc in incoming.OrderBy(d => d.Id))
        {
            before.TryGetValue(doc.Id, out var cur);
            bool changed = cur is null || StripNulls(mapper.ToDocument(cur)).CompareTo(
                                          StripNulls(mapper.ToDocument(doc))) != 0;
            if (!changed) continue;
            // Video decoders have no AudioProcessing shortcut, so any change to an enabled decoder
            // that is still enabled means a reconfigure.
            if (!doc.Enabled) { if (cur is not null && cur.Enabled) await _hooks.VideoDecodeDisable(doc.Id); }
            else if (cur is not null && cur.Enabled) await _hooks.VideoDecodeReconfigure(doc.Id);
            else _hooks.VideoDecodeEnable(doc.Id);
        }
        _hooks.ReconcileDataChannels();
    }

    // Same comparison as ApplyAudioDecodersAsync but ignoring Config.AudioProcessing drift.
    private static bool SameExceptAudioProcessing(BsonMapper mapper, AudioDecoderDoc a, AudioDecoderDoc b)
    {
        // Called from ApplyAudioDecodersAsync only after a difference has been found, so true
        // there means AudioProcessing alone differed.
        var da = StripNulls(mapper.ToDocument(a));
        var db = StripNulls(mapper.ToDocument(b));
        if (da.TryGetValue("Config", out var cfgA) && cfgA.IsDocument) cfgA.AsDocument.Remove("AudioProcessing");
        if (db.TryGetValue("Config", out var cfgB) && cfgB.IsDocument) cfgB.AsDocument.Remove("AudioProcessing");
        return da.CompareTo(db) == 0;
    }

    // Same pattern as SameExceptAudioProcessing, but for audio encoders.
    private static bool SameExceptAudioProcessing(BsonMapper mapper, AudioEncoderDoc a, AudioEncoderDoc b)
    {
        var da = StripNulls(mapper.ToDocument(a));
        var db = StripNulls(mapper.ToDocument(b));
        if (da.TryGetValue("Config", out var cfgA) && cfgA.IsDocument) cfgA.AsDocument.Remove("AudioProcessing");
        if (db.TryGetValue("Config", out var cfgB) && cfgB.IsDocument) cfgB.AsDocument.Remove("AudioProcessing");
        return da.CompareTo(db) == 0;
    }

    private async Task TearDownAsync(ChannelDoc cur)
    {
        // Audio teardown is awaited; video teardown is a synchronous call.
        if (cur.Kind == ChannelKind.Audio) await _hooks.AudioDisable(cur.Id);
        else _hooks.StopVideoRuntime(cur.Id);
    }

    private static bool Same(BsonMapper mapper, ChannelDoc a, ChannelDoc b, string[]? ignore = null)
    {
        var da = StripNulls(mapper.ToDocument(a));
        var db = StripNulls(mapper.ToDocument(b));
        // Only top-level keys are removed, and they are matched against the mapper's BSON field
        // names, so entries in LiveApplyFields must use those names.
        foreach (var key in ignore ?? Array.Empty<string>()) { da.Remove(key); db.Remove(key); }
        return da.CompareTo(db) == 0;
    }

    /// Drop null-valued fields everywhere (recursively), so added/removed-null fields don't fool the
    /// "did this change?" check.
    private static BsonDocument StripNulls(BsonDocument d)
    {
        // Example: {A: null, B: {C: null, D: 1}} becomes {B: {D: 1}}.
        var result = new BsonDocument();
        foreach (var kv in d)
        {
            // Null fields are dropped only from documents. A null element inside an array is kept,
            // because the array overload passes non-document, non-array values through unchanged.
            if (kv.Value.IsNull) continue;
            result[kv.Key] = kv.Value.IsDocument ? StripNulls(kv.Value.AsDocument)
                : kv.Value.IsArray ? StripNulls(kv.Value.AsArray) : kv.Value;
        }
        return result;
    }

    private static BsonArray StripNulls(BsonArray a) =>
        new BsonArray(a.Select(v => v.IsDocument ? StripNulls(v.AsDocument) : v.IsArray ? StripNulls(v.AsArray) : v));
}
