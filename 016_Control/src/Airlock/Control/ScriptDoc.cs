using Airlock.Scripting;

namespace Airlock.Control;

/// <summary>
/// A user script (collection "scripts"). The live row is the active version; every saved
/// version is also kept in "scriptVersions".
/// </summary>
public class ScriptDoc
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public ScriptLanguage Language { get; set; } = ScriptLanguage.Lua;
    public string Source { get; set; } = "";
    public string? Entry { get; set; }
    public string? Comment { get; set; }
    public bool Enabled { get; set; }
    public bool IsActive { get; set; }
    public int Version { get; set; }
    public ScriptTriggerSpec Trigger { get; set; } = new();
    /// <summary>Node that runs the script in a redundant pair; empty = every node.</summary>
    public string? ExecutionNodeId { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
