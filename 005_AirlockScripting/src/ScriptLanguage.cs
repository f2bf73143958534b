using System.Text.Json.Serialization;

namespace Airlock.Scripting;

/// <summary>Supported script engines. Persisted as the enum name string.</summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ScriptLanguage
{
    /// <summary>
    /// Persisted by name, so renaming a member breaks the Language value of stored scripts.
    /// </summary>
    Lua,
    JavaScript,
    CSharp,
}
