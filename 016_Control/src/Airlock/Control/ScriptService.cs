/*
 * Manages stored scripts and their version history, and each change takes effect in the running
 * engine. Save and Activate check source through the validator before writing anything, and Save
 * also checks the trigger. Each successful change follows the same order: write the Scripts
 * collection, record a version row (Save only), write an audit entry, call ScriptsChanged on the
 * engine for that id, then publish "scripts" and "scriptVersions" on the bus if one was given.
 * Version numbers come from the highest stored version row, and Activate copies a stored row back
 * onto the live script.
 */
using LiteDB;
using Airlock.Control.Redundancy;
using Airlock.Scripting;

namespace Airlock.Control;

/// <summary>Result of <see cref="ScriptService.Save"/> — saving also validates, returning structured diagnostics.</summary>
public sealed record ScriptSaveResult(bool Ok, ScriptValidationResult Validation, ScriptDoc? Doc);

/// <summary>
/// Script CRUD, versioning, validation and activation. Every mutation is audited.
/// Saving always re-validates; <see cref="Activate"/> lets an operator roll back to any prior version.
/// </summary>
public sealed class ScriptService
{
    private readonly Db _db;
    private readonly ScriptValidationService _validator;
    private readonly AuditService _audit;
    private readonly ScriptEngineService _engine;
    /// <summary>
    /// Optional; when null, PublishSync sends nothing and changes are only stored, audited and
    /// passed to the engine.
    /// </summary>
    private readonly ConfigChangeBus? _bus;

    public ScriptService(Db db, ScriptValidationService validator, AuditService audit, ScriptEngineService engine, ConfigChangeBus? bus = null)
    {
        _db = db; _validator = validator; _audit = audit; _engine = engine; _bus = bus;
    }

    public IEnumerable<ScriptDoc> List() => _db.Scripts.FindAll().OrderBy(s => s.Id).ToList();
    public ScriptDoc? Get(int id) => _db.Scripts.FindById(id);
    /// <summary>
    /// Newest version first.
    /// </summary>
    public IEnumerable<ScriptVersionDoc> History(int id) =>
        _db.ScriptVersions.Find(v => v.ScriptId == id).OrderByDescending(v => v.Version).ToList();

    public ScriptValidationResult Validate(ScriptLanguage language, string source) => _validator.Validate(language, source);

    /// <summary>Create (<c>Id == 0</c>) or update a script. Always validates first; a new version row is recorded for a rollback trail.</summary>
    public ScriptSaveResult Save(ScriptDoc input, string principal)
    {
        // A source failure returns the validator's own diagnostics with a null Doc, and nothing is
        // written.
        var validation = _validator.Validate(input.Language, input.Source);
        if (!validation.Ok)
            return new ScriptSaveResult(false, validation, null);

        if (ValidateTrigger(input) is { } triggerError)
            return Fail(triggerError);

        var now = DateTime.UtcNow;
        ScriptDoc doc;
        // Id 0 means a new script, and the caller's own object is stamped and inserted; doc.Id
        // read after the insert keys the version row.
        if (input.Id == 0)
        {
            doc = input;
            doc.CreatedAt = now;
            doc.UpdatedAt = now;
            doc.Version = 1;
            doc.IsActive = true;
            _db.Scripts.Insert(doc);
        }
        else
        {
            // An unknown id throws instead of returning a failed result; CreatedAt keeps its
            // stored value.
            doc = _db.Scripts.FindById(input.Id) ?? throw new InvalidOperationException($"unknown script {input.Id}");
            doc.Name = input.Name;
            doc.Language = input.Language;
            doc.Source = input.Source;
            doc.Entry = input.Entry;
            doc.Trigger = input.Trigger;
            doc.Enabled = input.Enabled;
            doc.Comment = input.Comment;
            doc.UpdatedAt = now;
            // Uses the highest version row, not doc.Version: with rows 1, 2 and 3 and version 2
            // active, the next save becomes version 4.
            doc.Version = NextVersion(doc.Id);
            doc.IsActive = true;
            _db.Scripts.Update(doc);
        }

        // Always marked Validated, since this point is reached only after both checks passed.
        _db.ScriptVersions.Insert(new ScriptVersionDoc
        {
            ScriptId = doc.Id, Version = doc.Version, Language = doc.Language, Source = doc.Source,
            Entry = doc.Entry, Comment = doc.Comment, Validated = true, CreatedAt = now, CreatedBy = principal,
        });
        // Braces are doubled in the interpolated string, so id 7 at version 4 gives
        // {"script":7,"version":4}.
        _audit.Write(0, "SCRIPT_SAVE", "rest", principal, $"{{\"script\":{doc.Id},\"version\":{doc.Version}}}");
        _engine.ScriptsChanged(doc.Id);
        PublishSync();
        return new ScriptSaveResult(true, validation, doc);
    }

    /// <summary>
    /// Check a trigger before it is saved: its shape must fit its kind, and a
    /// <c>scriptCompleted</c> source must name an existing script that is not this one.
    /// </summary>
    internal string? ValidateTrigger(ScriptDoc input)
    {
        var t = input.Trigger;
        // A kind not listed here is not checked and passes.
        switch (t.Kind)
        {
            case "gpi":
                // Null or empty line and edge values pass for every kind.
                if (t.Line is not null and not ("" or "gpi" or "gpo"))
                    return $"gpi line must be gpi or gpo (got '{t.Line}')";
                if (t.Edge is not null and not ("" or "fallingEdge" or "risingEdge" or "both"))
                    return $"gpi edge must be fallingEdge, risingEdge or both (got '{t.Edge}')";
                // The stored pin is zero-based (0 to 4 pass, 5 fails), while the message gives the
                // range as 1 to 5.
                if (t.PinIndex is { } p && (p < 0 || p >= 5))
                    return $"gpi pin must be 1..{5}";
                break;
            case "status":
                if (string.IsNullOrEmpty(t.EventName) || !LwrpGpoDriver.LevelSources.Contains(t.EventName))
                    return "status trigger needs a level source from the GPO vocabulary (e.g. delaySafe, stateLive)";
                // serverAlarm is the only level source that may omit a channel.
                if (t.Channel is null && t.EventName != "serverAlarm")
                    return $"status source '{t.EventName}' is channel-scoped — pick a channel";
                if (t.Edge is not null and not ("" or "activates" or "deactivates" or "both"))
                    return $"status edge must be activates, deactivates or both (got '{t.Edge}')";
                break;
            case "scriptCompleted":
                // With no source script set, only the outcome is checked.
                if (t.ScriptId is { } src)
                {
                    if (src == input.Id) return "a script cannot trigger on its own completion";
                    if (_db.Scripts.FindById(src) is null)
                        return $"unknown source script {src}";
                }
                // Null or empty passes, as do success and failure.
                if (t.EventName is not null and not ("" or "success" or "failure"))
                    return $"scriptCompleted outcome must be success, failure or empty (got '{t.EventName}')";
                break;
        }
        return null;
    }

    public ScriptSaveResult Activate(int id, int version, string principal)
    {
        var doc = _db.Scripts.FindById(id);
        if (doc is null) return Fail("unknown script");
        // Looks up the version row that matches both the script id and the version number.
        var ver = _db.ScriptVersions.FindOne(v => v.ScriptId == id && v.Version == version);
        if (ver is null) return Fail($"no version {version} for script {id}");

        // The stored source is validated again, and a failure leaves the live script unchanged.
        var validation = _validator.Validate(ver.Language, ver.Source);
        if (!validation.Ok) return new ScriptSaveResult(false, validation, null);

        // Only Language, Source, Entry and Version are copied back, so Name, Trigger, Enabled and
        // Comment keep their current values. No new version row is written.
        doc.Language = ver.Language; doc.Source = ver.Source; doc.Entry = ver.Entry;
        doc.Version = ver.Version; doc.IsActive = true; doc.UpdatedAt = DateTime.UtcNow;
        _db.Scripts.Update(doc);
        _audit.Write(0, "SCRIPT_ACTIVATE", "rest", principal, $"{{\"script\":{id},\"version\":{version}}}");
        _engine.ScriptsChanged(id);
        PublishSync();
        return new ScriptSaveResult(true, validation, doc);
    }

    /// <summary>
    /// Changes only the flag, with no validation and no version row. Returns false for an unknown
    /// id.
    /// </summary>
    public bool SetEnabled(int id, bool enabled, string principal)
    {
        var doc = _db.Scripts.FindById(id);
        if (doc is null) return false;
        doc.Enabled = enabled; doc.UpdatedAt = DateTime.UtcNow;
        _db.Scripts.Update(doc);
        _audit.Write(0, enabled ? "SCRIPT_ENABLE" : "SCRIPT_DISABLE", "rest", principal, $"{{\"script\":{id}}}");
        _engine.ScriptsChanged(id);
        PublishSync();
        return true;
    }

    public bool Delete(int id, string principal)
    {
        if (_db.Scripts.FindById(id) is null) return false;
        _db.Scripts.Delete(id);
        // Every version row for the script is removed too, so it cannot be rolled back afterwards.
        _db.ScriptVersions.DeleteMany(v => v.ScriptId == id);
        _audit.Write(0, "SCRIPT_DELETE", "rest", principal, $"{{\"script\":{id}}}");
        _engine.ScriptsChanged(id);
        PublishSync();
        return true;
    }

    private int NextVersion(int scriptId)
    {
        var versions = _db.ScriptVersions.Find(v => v.ScriptId == scriptId).ToList();
        // A script with no version rows starts at 1.
        return versions.Count == 0 ? 1 : versions.Max(v => v.Version) + 1;
    }

    /// <summary>
    /// Wraps a non-source error as a single diagnostic at 0,0, so callers read every failure the
    /// same way.
    /// </summary>
    private static ScriptSaveResult Fail(string message) =>
        new(false, ScriptValidationResult.Fail(new ScriptDiagnostic(0, 0, message)), null);

    private void PublishSync() { _bus?.Publish("scripts"); _bus?.Publish("scriptVersions"); }
}
