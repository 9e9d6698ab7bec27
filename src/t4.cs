/*
 * Sets up a JScript engine and its global scope, then runs a scope object that creates one Circle
 * and one Rectangle through MultiMethods.Activator and calls intersect on all four pairs. Main
 * creates the engine and passes its global scope to MultiMethodScope. Run pushes itself onto the
 * engine before the imports and pops itself after SaveModule. The shapes reach an engine through
 * INeedEngine and create one lazily when none was set.
 */
using Microsoft.JScript;
using Microsoft.JScript.Vsa;
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using MultiMethods;



[assembly: AssemblyVersion("0.0.0.0")]

[CompilerGlobalScope]
public class MultiMethodScope : GlobalScope
{
    public static Shape CircleShape;
    public static Shape RectangleShape;

    public MultiMethodScope(GlobalScope parentScope)
    : base(parentScope, parentScope.engine)
    {
    }

    public object Run()
    {
        // Pushed first so the imports and the shape calls run with this scope active;
        // PopScriptObject at the end undoes this push.
        this.engine.PushScriptObject(this);
        Import.JScriptImport("System", this.engine);
        Import.JScriptImport("MultiMethods", this.engine);
        MultiMethodScope.CircleShape = (Shape)MultiMethods.Activator.CreateInstance(typeof(Circle));
        MultiMethodScope.RectangleShape = (Shape)MultiMethods.Activator.CreateInstance(typeof(Rectangle));
        // Each of these four calls binds at compile time to Shape.intersect(Shape), because the
        // Circle and Rectangle overloads are protected. Plain virtual dispatch would print "Shape
        // intersect Shape" four times, so any choice of a narrower overload has to come from the
        // objects the activator returned.
        MultiMethodScope.CircleShape.intersect(MultiMethodScope.CircleShape);
        MultiMethodScope.CircleShape.intersect(MultiMethodScope.RectangleShape);
        MultiMethodScope.RectangleShape.intersect(MultiMethodScope.CircleShape);
        MultiMethodScope.RectangleShape.intersect(MultiMethodScope.RectangleShape);
        MultiMethods.Activator.SaveModule();
        this.engine.PopScriptObject();
        return null;
    }
}
[Serializable]
public class Shape : INeedEngine
{
    /// <summary>
    /// Not serialized, so a deserialized shape starts with a null engine and GetEngine creates a
    /// new one on first use.
    /// </summary>
    [NonSerialized]
    private VsaEngine engine;

    [MultiMethod]
    public virtual void intersect(Shape s)
    {
        System.Console.WriteLine("Shape intersect Shape");
    }

    VsaEngine INeedEngine.GetEngine()
    {
        if (this.engine == null)
        {
            this.engine = VsaEngine.CreateEngine();
        }
        return this.engine;
    }

    void INeedEngine.SetEngine(VsaEngine engine)
    {
        this.engine = engine;
    }
}
[Serializable]
public class Circle : Shape
{
    /// <summary>
    /// This is a new protected overload, not an override of intersect(Shape), so the public calls
    /// in Run do not bind to it.
    /// </summary>
    protected virtual void intersect(Rectangle s)
    {
        System.Console.WriteLine("Circle intersect Rectangle");
    }
    protected virtual void intersect(Circle s)
    {
        System.Console.WriteLine("Circle intersect Circle");
    }
}
[Serializable]
public class Rectangle : Shape
{
    protected virtual void intersect(Rectangle s)
    {
        System.Console.WriteLine("Rectangle intersect Rectangle");
    }
    protected virtual void intersect(Circle s)
    {
        System.Console.WriteLine("Rectangle intersect Circle");
    }
}
public class Program
{
    public static void Main(string[] args)
    {
        // The listed assemblies, including mmlib, are given to the new engine. Its global scope
        // becomes the parent scope of MultiMethodScope.
        GlobalScope globalScope = VsaEngine.CreateEngineAndGetGlobalScope(
            true, new string[] {
                "mmlib, Version=1.0.1.0, Culture=neutral, PublicKeyToken=null",
                "mscorlib, Version=1.0.3300.0, Culture=neutral, PublicKeyToken=b77a5c561934e089",
                "System, Version=1.0.3300.0, Culture=neutral, PublicKeyToken=b77a5c561934e089"});
        new MultiMethodScope(globalScope).Run();
    }
}
