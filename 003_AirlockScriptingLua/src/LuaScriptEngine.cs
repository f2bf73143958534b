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
        using var lua = new NLua.Lua(openLibs: true);
        try
        {
            // LoadString compiles without running, and the compiled chunk is disposed at once, so
            // nothing in the source executes.
            using var _ = lua.LoadString(source, "validate");
            return ScriptValidationResult.Success;
        }
        catch (NLua.Exceptions.LuaScriptException ex)
        {
            // No line or column is extracted; the whole message goes out at 0,0.
            return ScriptValidationResult.Fail(new[]
            {
                new ScriptDiagnostic(0, 0, ex.Message, ScriptDiagnosticSeverity.Error)
            });
        }
    }

    public IScriptInstance Load(string source, IScriptHost host)
    {
        // Not a using: on success the VM is owned by the returned instance, which disposes it. On
        // any failure it is disposed here before the exception is rethrown.
        var lua = new NLua.Lua(openLibs: true);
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
    /// <summary>
    /// Each tick gets a fresh sandboxed VM: the chunk runs, then its <c>tick(ch, au, ctx)</c>
    /// function, with the decision globals of <see cref="ScriptTickBridge"/> and no host bridge.
    /// The budget is enforced by the same instruction-count hook as <see cref="LuaScriptInstance"/>.
    /// </summary>
    public ScriptRunResult RunTick(string source, ScriptMeta meta, in ChannelInfo ch, in AudioInfo? au,
        ScriptContext ctx, ScriptDecisions dec, TimeSpan budget,
        Func<string, string?>? kv = null, Func<bool>? takeSetQuota = null)
    {
        using var lua = new NLua.Lua(openLibs: true);
        // The budget clock starts here, so it covers the sandbox pass and the chunk's top level as
        // well as tick.
        using var cts = new CancellationTokenSource(budget);
        var bridge = new ScriptTickBridge(dec, kv, takeSetQuota);
        lua.RegisterFunction("set_mode", bridge, typeof(ScriptTickBridge).GetMethod(nameof(ScriptTickBridge.SetMode)));
        lua.RegisterFunction("hold", bridge, typeof(ScriptTickBridge).GetMethod(nameof(ScriptTickBridge.Hold)));
        // The kv table has to exist before functions are registered under the dotted kv.* names.
        lua.NewTable("kv");
        lua.RegisterFunction("kv.get", bridge, typeof(ScriptTickBridge).GetMethod(nameof(ScriptTickBridge.Get)));
        lua.RegisterFunction("kv.set", bridge, typeof(ScriptTickBridge).GetMethod(nameof(ScriptTickBridge.Set)));

        var handle = lua.State;
        KeraLua.LuaHookFunction hook = (_, _) =>
        {
            if (cts.IsCancellationRequested) handle.Error("script exceeded its time budget");
        };
        // Same 5000-instruction period as LuaScriptInstance. The hook delegate stays referenced
        // until the finally for the same reason given there.
        handle.SetHook(hook, KeraLua.LuaHookMask.Count, 5000);
        var watch = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            // Runs after the tick globals are registered; none of them is in the Sandbox list, so
            // they survive it.
            lua.DoString(Sandbox);
            lua.DoString(source, string.IsNullOrEmpty(meta.Name) ? "script" : meta.Name);
            if (lua["tick"] is not NLua.LuaFunction fn)
                return ScriptRunResult.Failed("no such entry function 'tick'", watch.ElapsedMilliseconds);
            fn.Call(ch, au, ctx);
            return ScriptRunResult.Succeeded(watch.ElapsedMilliseconds);
        }
        catch (NLua.Exceptions.LuaException ex)
        {
            return ScriptRunResult.Failed(cts.IsCancellationRequested ? "timeout: " + ex.Message : ex.Message,
                watch.ElapsedMilliseconds);
        }
        finally
        {
            handle.SetHook(null, default, 0);
            GC.KeepAlive(hook);
        }
    }
}
