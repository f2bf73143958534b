/*
 * Checks each script engine behind IScriptEngine (Lua, Jint JavaScript and C#) on the same cases:
 * Validate on good and broken source, and RunTick on a policy that records its decisions in a
 * ScriptDecisions sink. RunTick also takes a time budget, a key-value reader and a write quota
 * callback, and reports failure in its result rather than by throwing. Runaway loops must end at
 * the budget, both in a tick and in Load's top-level pass, and Lua must not expose GetType on the
 * objects it hands to scripts.
 */
using Airlock.Scripting;
using Airlock.Scripting.CSharp;
using Airlock.Scripting.Js;
using Airlock.Scripting.Lua;

namespace Airlock.Tests.Scripting;

public class ScriptEngineTests
{
    // Per language: a good script, one with a syntax error, and a tick policy that reads kv and the
    // snapshot, decides, and writes kv twice (the quota lets only the first write through).
    public static TheoryData<string, string, string, string> Engines => new()
    {
        { "Lua", "x = 1", "function tick(",
            """
            function tick(ch, au, ctx)
              if kv.get("armed") == "yes" and ch.DepthFrames < 10 and au == nil then
                set_mode("slate")
                hold("start")
              end
              kv.set("last", ch.State)
              kv.set("extra", "dropped")
            end
            """ },
        { "JavaScript", "var x = 1;", "function tick( {",
            """
            function tick(ch, au, ctx) {
              if (kv.get("armed") === "yes" && ch.depthFrames < 10 && au == null) { set_mode("slate"); hold("start"); }
              kv.set("last", ch.state);
              kv.set("extra", "dropped");
            }
            """ },
        { "CSharp", "var x = 1;", "if (",
            """
            if (KvGet("armed") == "yes" && Ch.DepthFrames < 10 && Au == null) { SetMode("slate"); Hold("start"); }
            KvSet("last", Ch.State);
            KvSet("extra", "dropped");
            """ },
    };

    /// <summary>
    /// Any name other than "Lua" or "JavaScript" gets the C# engine, so each data row relies on the
    /// Language check below to catch a mismatch.
    /// </summary>
    private static IScriptEngine Engine(string language) => language switch
    {
        "Lua" => new LuaScriptEngine(),
        "JavaScript" => new JintScriptEngine(),
        _ => new CSharpScriptEngine(),
    };

    [Theory]
    [MemberData(nameof(Engines))]
    public void Validate_AndRunTick_ReturnTheScriptsDecisions(string language, string good, string bad, string tick)
    {
        var engine = Engine(language);
        // The engine's Language, as a string, must equal the row's name, which ties each row to
        // the engine that runs it.
        Assert.Equal(language, engine.Language.ToString());

        Assert.True(engine.Validate(good).Ok);
        var failed = engine.Validate(bad);
        Assert.False(failed.Ok);
        // A failed validation must carry at least one error diagnostic with a non-empty message.
        Assert.Contains(failed.Diagnostics, d => d.IsError && d.Message.Length > 0);

        var dec = new ScriptDecisions();
        // The quota callback returns true once (1 > 0), then false (0 > 0, -1 > 0), so only the
        // first KvSet ("last") is stored and "extra" is dropped.
        var quota = 1;
        // The policy's branch needs the reader to answer "yes" for "armed", a depth under 10, a
        // state of "live" and a null second argument; the reader answers null for any other key.
        var result = engine.RunTick(tick, new ScriptMeta { Name = "policy" },
            new ChannelInfo(1, "live", 4, 100, true), null, new ScriptContext(ScriptTriggerKind.Tick, 1), dec,
            TimeSpan.FromSeconds(10), k => k == "armed" ? "yes" : null, () => quota-- > 0);

        // The engine's error text is passed as the assertion message, so a failing script shows
        // why.
        Assert.True(result.Ok, result.Error);
        Assert.Equal(ScriptMode.Slate, dec.Mode);
        Assert.Equal(ScriptHoldAction.Start, dec.Hold);
        // Sets holds exactly one entry, which shows the quota refused the second write.
        Assert.Equal(new Dictionary<string, string> { ["last"] = "live" }, dec.Sets);
    }

    [Theory]
    [InlineData("Lua", "function tick() while true do end end")]
    [InlineData("JavaScript", "function tick() { while (true) {} }")]
    public void RunTick_StopsARunawayScriptAtItsBudget(string language, string tick)
    {
        // No reader or quota is passed here, and the budget is 100 ms; a loop that never yields
        // must come back as a failed result whose error starts with "timeout".
        var result = Engine(language).RunTick(tick, new ScriptMeta(), new ChannelInfo(1, "live", 0, 0, false), null,
            new ScriptContext(ScriptTriggerKind.Tick), new ScriptDecisions(), TimeSpan.FromMilliseconds(100));

        Assert.False(result.Ok);
        Assert.StartsWith("timeout", result.Error);
    }

    [Theory]
    [InlineData("Lua", "while true do end")]
    [InlineData("JavaScript", "while (true) {}")]
    public void Load_StopsARunawayTopLevelPass(string language, string source)
    {
        // Load runs on a worker task so the wait can give up. Wait throws only if the task
        // faulted, and it returns false after 10 s, so Load must fail within that time.
        var load = Task.Run(() => Engine(language).Load(source, null!));
        Assert.ThrowsAny<Exception>(() => load.Wait(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public void Lua_ObjectsHandedToAScript_DoNotAnswerGetType()
    {
        var engine = new LuaScriptEngine();
        // At top level a GetType call makes Load throw, while the same call inside a tick comes
        // back as a result that is not Ok.
        Assert.ThrowsAny<Exception>(() => engine.Load("t = air:GetType()", null!));
        Assert.False(engine.RunTick("function tick(ch) t = ch:GetType() end", new ScriptMeta(), new ChannelInfo(1, "live", 0, 0, false), null,
            new ScriptContext(ScriptTriggerKind.Tick), new ScriptDecisions(), TimeSpan.FromSeconds(10)).Ok);
    }
}
