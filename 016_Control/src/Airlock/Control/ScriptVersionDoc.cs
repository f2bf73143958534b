/*
 * Holds one stored snapshot of a script: its source, language, entry and comment, a validation
 * flag, and who created it when.
 */
using Airlock.Scripting;

namespace Airlock.Control;

/// <summary>One saved version of a script (collection "scriptVersions").</summary>
public class ScriptVersionDoc
{
    public int Id { get; set; }
    /// <summary>
    /// Ties the snapshot to its script; Version numbers it among that script's versions.
    /// </summary>
    public int ScriptId { get; set; }
    public int Version { get; set; }
    public ScriptLanguage Language { get; set; }
    public string Source { get; set; } = "";
    public string? Entry { get; set; }
    public string? Comment { get; set; }
    public bool Validated { get; set; }
    public DateTime CreatedAt { get; set; }
    public string CreatedBy { get; set; } = "";
}
