using System;
using System.Diagnostics;
using System.Threading;
using NLua.Exceptions;

namespace Airlock.Scripting.Lua;

using Airlock.Scripting;

/// <summary>
/// A loaded script. Creating one did a top-level pass (sandbox applied, host bridge bound,
/// definitions registered). Invoking runs the named entry function with
/// <c>(trigger, channel, event)</c> and, when there are any, the event's arguments.
/// </summary>
public sealed class LuaScriptInstance : IScriptInstance
{
    private readonly NLua.Lua _lua;

    /// Lua debug-hook period: a check is taken every ~N VM instructions. Small enough that a
    /// runaway loop yields within a few ms of the budget; large enough to be free in practice.
    private const int HookInstructionInterval = 5000;

    public LuaScriptInstance(NLua.Lua lua) => _lua = lua;

    /// <summary>
    /// True only when the global is a function; any other value under that name counts as absent.
    /// </summary>
    public bool HasEntry(string entry) => _lua[entry] is NLua.LuaFunction;

    public ScriptRunResult Invoke(string entry, ScriptContext context, CancellationToken ct)
    {
        // A missing or non-function entry fails at 0 ms, before any hook is installed.
        if (_lua[entry] is not NLua.LuaFunction fn)
            return ScriptRunResult.Failed($"no such entry function '{entry}'", 0);

        // Cooperative cancellation via a Lua debug hook. NLua runs Lua on the calling thread, so
        // the timeout must be checked from INSIDE the VM — a hook is the only honest way. When
        // it fires we raise a Lua error so the running function unwinds promptly; the blocking
        // Call below then throws and we surface it as a timeout failure.
        var handle = _lua.State;
        // The delegate MUST be pinned for the VM's lifetime, or the GC can collect it while the
        // hook is still installed — Lua then calls back into freed memory and the process dies
        // with a native access violation. Hence the named local + KeepAlive below.
        KeraLua.LuaHookFunction hook = (_, _) =>
        {
            if (ct.IsCancellationRequested) handle.Error("script exceeded its time budget");
        };
        // Installed per call and removed in the finally, so the VM carries no hook between
        // invocations.
        handle.SetHook(hook, KeraLua.LuaHookMask.Count, HookInstructionInterval);
        var watch = Stopwatch.StartNew();

        try
        {
            // Call() passes only arguments you give it. The trailing "" stands in for a nil
            // EventName on non-alarm triggers, so the signature is always (trigger, channel, name).
            // The fourth argument, when there is one, is the event as a table of string keys.
            // NLua only hands a script a dictionary as a LuaTable, so it is filled in as one; a
            // name that is not a Lua identifier still works, because indexing takes any string.
            if (context.Args is null)
                fn.Call(context.Trigger.ToString(), context.Channel ?? -1, context.EventName ?? "");
            else
            {
                // The table is made inside this VM so it belongs to _lua. The hook is already
                // active, so building it counts toward the budget.
                var args = (NLua.LuaTable)((object[])_lua.DoString("return {}"))[0];
                foreach (var (key, value) in context.Args) args[key] = value;

                fn.Call(context.Trigger.ToString(), context.Channel ?? -1, context.EventName ?? "", args);
            }
            return ScriptRunResult.Succeeded(watch.ElapsedMilliseconds);
        }
        catch (LuaScriptException ex)
        {
            // The timeout prefix depends on whether the token is cancelled when the error is
            // caught, not on which error unwound the call. Only LuaScriptException is caught;
            // other exceptions reach the caller.
            return ScriptRunResult.Failed(ct.IsCancellationRequested ? "timeout: " + ex.Message : ex.Message,
                watch.ElapsedMilliseconds);
        }
        finally
        {
            handle.SetHook(null, default, 0);   // leave the VM clean
            GC.KeepAlive(hook);       // - don't collect the delegate Lua is holding
        }
    }

    public void Dispose() => _lua.Dispose();
}
