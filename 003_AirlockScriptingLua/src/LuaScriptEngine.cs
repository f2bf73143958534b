namespace Airlock.Scripting.Lua;

using Airlock.Scripting;

/// <summary>
/// Lua 5.4 scripting, via NLua (a thin .NET binding over native Lua). Chosen over Roslyn C#
/// scripting because a sandbox you can trust in shallow depth — strip the dangerous globals,
/// inject only the host bridge — rather than a best-effort C# sandbox.
/// </summary>
public sealed class LuaScriptEngine : IScriptEngine
{
    public ScriptLanguage Language => ScriptLanguage.Lua;

    // Removed/nilled from _G. The allow-list is what we *do* give: base, string, table, math —
    // none of which can touch the filesystem, the network, or load native code.
    private const string Sandbox =
        "os=nil io=nil load=nil loadstring=nil loadfile=nil dofile=nil " +
        "require=nil package=nil debug=nil collectgarbage=nil " +
        "luanet=nil import=nil";

    public ScriptValidationResult Validate(string source)
    {
        // No globals and no host bridge needed just to be sure it PARSES — no execution.
        using var lua = new NLua.Lua(loadDefaultLibs: true);
        try
        {
            using var _ = lua.LoadString(source, "validate");
            return ScriptValidationResult.Success;
        }
        catch (NLua.Exceptions.LuaScriptException ex)
        {
            return ScriptValidationResult.Fail(new[]
            {
                new ScriptDiagnostic(0, 0, ex.Message, ScriptDiagnosticSeverity.Error)
            });
        }
    }

    public IScriptInstance Load(string source, IScriptHost host)
    {
        var lua = new NLua.Lua(loadDefaultLibs: true);
        try
        {
            // Bridge first (the script's top-level code may already want air.* at load time).
            lua["air"] = new LuaHostBridge(host);

            // Nil out escape hatches, THEN load the user chunk. Order matters: if the user chunk
            // were allowed to run first, it could stash a reference to os/io before we removed
            // them. The globals we removed are only ever re-reachable through a function the user
            // would have had to write — which they can't, because we run this first.
            lua.DoString(Sandbox);
            lua.DoString(source, "script");

            return new LuaScriptInstance(lua);
        }
        catch
        {
            lua.Dispose();
            throw;
        }
    }
}
