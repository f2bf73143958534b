using System.Globalization;
using Airlock.Engine;
using Serilog;

namespace Airlock.Control;

/// <summary>
/// Ad-hoc triggers: a trigger template names an SCTE-104 splice (operation, pre-roll, break
/// duration). When a channel's core releases a queued trigger, the template is looked up, the
/// request's overrides are applied, and the splice is originated as SCTE-104 VANC metadata on the
/// channel's output, carried by the next aired frame.
/// </summary>
public sealed class TriggerService
{
    private readonly Db _db;
    private readonly AuditService _audit;
    private readonly ILogger _log;
    private uint _nextEventId = (uint)Environment.TickCount & 0x7FFF_FFFF;

    public TriggerService(Db db, AuditService audit, ILogger log)
    {
        _db = db;
        _audit = audit;
        _log = log;
    }

    public bool Exists(string templateId) =>
        !string.IsNullOrEmpty(templateId) && _db.TriggerTemplates.FindById(templateId) is not null;

    /// <summary>Null = valid.</summary>
    public static string? ValidateTemplate(TriggerTemplateDoc doc)
    {
        if (string.IsNullOrWhiteSpace(doc.Name)) return "name required";
        if (!Enum.TryParse<SpliceInsertType>(doc.Operation, true, out _))
            return "operation must be spliceStartNormal|spliceStartImmediate|spliceEndNormal|spliceEndImmediate|spliceCancel";
        if (doc.PreRollMs is < 0 or > ushort.MaxValue) return "preRollMs must be 0..65535";
        if (doc.BreakDurationSeconds is < 0 or > 6553.5) return "breakDurationSeconds must be 0..6553.5";
        return null;
    }

    /// <summary>
    /// Originate the trigger on the channel's output. Overrides: "operation", "preRollMs",
    /// "breakDurationFrames" (at the channel's rate) and "breakDurationSeconds".
    /// </summary>
    public void Insert(ChannelRuntime channel, TriggerRequest trigger, SourceDecision decision)
    {
        var template = _db.TriggerTemplates.FindById(trigger.TemplateId);
        if (template is null)
        {
            _log.Warning("ch {Ch}: trigger template {Template} not found — trigger dropped", channel.Id, trigger.TemplateId);
            _audit.Write(channel.Id, "TRIGGER_UNKNOWN_TEMPLATE", "system", "trigger", $"{{\"template\":\"{trigger.TemplateId}\"}}");
            return;
        }
        var o = trigger.Overrides ?? new Dictionary<string, string>();
        string operation = o.GetValueOrDefault("operation") ?? template.Operation;
        int preRollMs = o.TryGetValue("preRollMs", out var pr) && int.TryParse(pr, out var prv) ? prv : template.PreRollMs;
        double breakSeconds = template.BreakDurationSeconds;
        if (o.TryGetValue("breakDurationSeconds", out var bs) && double.TryParse(bs, NumberStyles.Float, CultureInfo.InvariantCulture, out var bsv))
            breakSeconds = bsv;
        // A frame count is converted at the rate the channel airs.
        if (o.TryGetValue("breakDurationFrames", out var bf) && int.TryParse(bf, out var bfv) && bfv > 0)
            breakSeconds = bfv / channel.EffectiveFps;
        if (!Enum.TryParse<SpliceInsertType>(operation, true, out var type))
        {
            _audit.Write(channel.Id, "TRIGGER_INVALID", "system", "trigger", $"{{\"template\":\"{template.Id}\",\"operation\":\"{operation}\"}}");
            return;
        }
        var request = new SpliceRequest(type, Interlocked.Increment(ref _nextEventId), 0,
            (ushort)Math.Clamp(preRollMs, 0, ushort.MaxValue),
            (ushort)Math.Clamp(Math.Round(breakSeconds * 10), 0, ushort.MaxValue),
            0, 0, template.AutoReturn);
        Span<byte> mom = stackalloc byte[Scte104Encoder.SpliceMessageBytes];
        int len = Scte104Encoder.EncodeSpliceRequest(request, mom);
        // The message is the VANC packet's user data, as the engine's VancReader reads it back.
        string xml = Vanc.BuildVancDataXml(mom[..len]);
        // An engine channel carries it on its next sent frame; the simulation queues it like
        // injected metadata.
        if (channel.Mode == "ndi-delay") channel.EmitOriginatedMetadata(xml);
        else channel.InjectMetadata(System.Text.Encoding.UTF8.GetBytes(xml));
        _audit.Write(channel.Id, "TRIGGER", "system", "trigger",
            $"{{\"template\":\"{template.Id}\",\"operation\":\"{type}\",\"eventId\":{request.SpliceEventId},\"source\":\"{decision.Kind}\"}}");
    }
}
