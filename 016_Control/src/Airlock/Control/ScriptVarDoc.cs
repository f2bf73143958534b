namespace Airlock.Control;

/// <summary>A persisted script variable (collection "scriptVars"); the id is the variable's name.</summary>
public class ScriptVarDoc
{
    public string Id { get; set; } = "";
    public string Value { get; set; } = "";
    /// <summary>"string", "number", "bool" or "json".</summary>
    public string Type { get; set; } = "string";
    public DateTime UpdatedAt { get; set; }
}
