namespace Airlock.Control;

/// <summary>
/// Takes the host bindings the program builds for scripting (<c>InitScriptHost</c>); the
/// script host calls of <see cref="ScriptHostServices"/> are carried out through them.
/// </summary>
public sealed class ScriptingEngine
{
    public HostBindings? Host { get; private set; }

    public void InitHost(HostBindings host) => Host = host;
}
