// Stand-in for the JScript .NET runtime, which Mono does not ship: only what src/t4.cs calls.
using Microsoft.JScript.Vsa;

namespace Microsoft.JScript;

public class ScriptObject
{
    public VsaEngine engine;
}

public class GlobalScope : ScriptObject
{
    public GlobalScope(GlobalScope parent, VsaEngine engine) => this.engine = engine;
}

public interface INeedEngine
{
    VsaEngine GetEngine();
    void SetEngine(VsaEngine engine);
}

public class Import
{
    public static void JScriptImport(string name, VsaEngine engine) => engine.imports.Add(name);
}
