/*
 * Tests the dispatch through Program and through Activator directly, and how a shape's engine
 * fares across binary serialization, reading printed lines from a captured console.
 */
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using Microsoft.JScript;
using Microsoft.JScript.Vsa;
using Xunit;

public class ProgramTests
{
    StringWriter output = new();

    /// <summary>
    /// xUnit makes a new instance for each test, so each test sees only its own output.
    /// </summary>
    public ProgramTests() => Console.SetOut(output);

    [Fact]
    public void ProgramRoutesEachPairAndSavesTheModule()
    {
        Program.Main(null);
        Assert.Equal("Circle intersect Circle\nCircle intersect Rectangle\nRectangle intersect Circle\nRectangle intersect Rectangle\n", output.ToString());
        // The override is declared on the generated type, whose base type is the class it was
        // generated from.
        Assert.Equal(new[] { typeof(Circle), typeof(Rectangle) }, Assembly.Load(File.ReadAllBytes("mmdispatch.dll")).GetTypes()
            .Select(t => t.GetMethod("intersect", new[] { typeof(Shape) }).DeclaringType.BaseType));
    }

    [Fact]
    public void UnfitArgumentRunsTheTaggedBody()
    {
        Shape circle = (Shape)MultiMethods.Activator.CreateInstance(typeof(Circle));
        circle.intersect(new Shape());
        // Neither a plain Shape nor null passes any overload's isinst test, so both calls run the
        // tagged body.
        circle.intersect(null);
        Assert.Equal("Shape intersect Shape\nShape intersect Shape\n", output.ToString());
    }

    [Fact]
    public void EngineIsKeptElseMadeAfterDeserialization()
    {
        INeedEngine circle = new Circle();
        VsaEngine engine = VsaEngine.CreateEngine();
        circle.SetEngine(engine);
        Assert.Same(engine, circle.GetEngine());
        MemoryStream stream = new();
        new BinaryFormatter().Serialize(stream, circle);
        stream.Position = 0;
        INeedEngine copy = (INeedEngine)new BinaryFormatter().Deserialize(stream);
        // The engine does not survive serialization: the copy returns a new engine and then keeps
        // returning that one.
        Assert.NotSame(engine, Assert.IsType<VsaEngine>(copy.GetEngine()));
        Assert.Same(copy.GetEngine(), copy.GetEngine());
    }
}
