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

    /// <summary>The top-level pass gets the one second an invocation gets.</summary>
    private static readonly TimeSpan LoadBudget = TimeSpan.FromSeconds(1);

    public ScriptValidationResult Validate(string source)
    {
        // No globals and no host bridge needed just to be sure it PARSES — no execution.
        using var lua = new NLua.Lua(openLibs: true);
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
        var lua = new NLua.Lua(openLibs: true);
        try
        {
            HideGetType(lua);
            // Bridge first (the script's top-level code may already want air.* at load time).
            lua["air"] = new LuaHostBridge(host);

            // Nil out escape hatches, THEN load the user chunk. Order matters: if the user chunk
            // were allowed to run first, it could stash a reference to os/io before we removed
            // them. The globals we removed are only ever re-reachable through a function the user
            // would have had to write — which they can't, because we run this first.
            lua.DoString(Sandbox);
            // The top-level pass is held to its budget by the same instruction-count hook as an
            // invocation.
            using var cts = new CancellationTokenSource(LoadBudget);
            var handle = lua.State;
            KeraLua.LuaHookFunction hook = (_, _) =>
            {
                if (cts.IsCancellationRequested) handle.Error("script exceeded its time budget");
            };
            handle.SetHook(hook, KeraLua.LuaHookMask.Count, 5000);
            try { lua.DoString(source, "script"); }
            finally
            {
                handle.SetHook(null, default, 0);
                GC.KeepAlive(hook);
            }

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
        HideGetType(lua);
        using var cts = new CancellationTokenSource(budget);
        var bridge = new ScriptTickBridge(dec, kv, takeSetQuota);
        lua.RegisterFunction("set_mode", bridge, typeof(ScriptTickBridge).GetMethod(nameof(ScriptTickBridge.SetMode)));
        lua.RegisterFunction("hold", bridge, typeof(ScriptTickBridge).GetMethod(nameof(ScriptTickBridge.Hold)));
        lua.NewTable("kv");
        lua.RegisterFunction("kv.get", bridge, typeof(ScriptTickBridge).GetMethod(nameof(ScriptTickBridge.Get)));
        lua.RegisterFunction("kv.set", bridge, typeof(ScriptTickBridge).GetMethod(nameof(ScriptTickBridge.Set)));

        var handle = lua.State;
        KeraLua.LuaHookFunction hook = (_, _) =>
        {
            if (cts.IsCancellationRequested) handle.Error("script exceeded its time budget");
        };
        handle.SetHook(hook, KeraLua.LuaHookMask.Count, 5000);
        var watch = System.Diagnostics.Stopwatch.StartNew();
        try
        {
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

    /// <summary>
    /// Every .NET object a script is handed (the bridge, an array it returns, a tick's snapshot)
    /// answers GetType(), and from a Type reflection reaches all of .NET. NLua looks up the members
    /// of every object through one Lua function kept in the registry, so that function is wrapped
    /// to read GetType as nil. This must run before the first object is handed to the script.
    /// </summary>
    private static void HideGetType(NLua.Lua lua)
    {
        var state = lua.State;
        state.GetField(KeraLua.LuaRegistry.Index, "luaNet_indexfunction");
        var index = lua.Pop();
        using var wrap = lua.LoadString(
            "local index = ... return function(o, k) if k == 'GetType' then return nil end return index(o, k) end", "sandbox");
        lua.Push(wrap.Call(index)[0]);
        state.SetField((int)KeraLua.LuaRegistry.Index, "luaNet_indexfunction");
    }
}
