// Stand-in for the JScript .NET runtime's engine: what src/t4.cs calls.
using System.Collections;
using System.Reflection;

namespace Microsoft.JScript.Vsa;

public class VsaEngine
{
    internal ArrayList imports = new();
    Stack scopes = new();

    public static VsaEngine CreateEngine() => new();

    public static GlobalScope CreateEngineAndGetGlobalScope(bool fast, string[] assemblyNames)
    {
        // So that a missing one stops the start.
        foreach (string name in assemblyNames)
        {
            Assembly.Load(name);
        }
        return new GlobalScope(null, CreateEngine());
    }

    public void PushScriptObject(ScriptObject scope) => scopes.Push(scope);

    public ScriptObject PopScriptObject() => (ScriptObject)scopes.Pop();
}
