/*
 * Builds, at run time, a subclass of a given type that overrides each virtual method marked with
 * MultiMethodAttribute. The override picks among same-named, same-arity overloads by the runtime
 * types of the arguments. CreateInstance generates each subclass once into one shared dynamic
 * module, and SaveModule writes every type generated so far to disk.
 */
using System.Reflection;
using System.Reflection.Emit;

[assembly: AssemblyVersion("1.0.1.0")]

namespace MultiMethods;

[AttributeUsage(AttributeTargets.Method)]
public class MultiMethodAttribute : Attribute
{
}

public class Activator
{
    static AssemblyBuilder assembly = AppDomain.CurrentDomain.DefineDynamicAssembly(
        new AssemblyName("mmdispatch"), AssemblyBuilderAccess.RunAndSave);
    static ModuleBuilder module = assembly.DefineDynamicModule("mmdispatch", "mmdispatch.dll");
    /// <summary>
    /// Caches each type's generated subclass, since Generate defines it under the base type's full
    /// name and that name can be defined only once in the module.
    /// </summary>
    static Dictionary<Type, Type> subclasses = new();

    public static object CreateInstance(Type type)
    {
        if (!subclasses.ContainsKey(type))
        {
            subclasses[type] = Generate(type);
        }
        return System.Activator.CreateInstance(subclasses[type]);
    }

    public static void SaveModule() => assembly.Save("mmdispatch.dll");

    static Type[] Types(MethodInfo method) => Array.ConvertAll(method.GetParameters(), p => p.ParameterType);

    static Type Generate(Type type)
    {
        TypeBuilder builder = module.DefineType(type.FullName, TypeAttributes.Public, type);
        MethodInfo[] methods = type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        foreach (MethodInfo tagged in methods.Where(m => m.IsVirtual && m.IsDefined(typeof(MultiMethodAttribute), true)))
        {
            MethodInfo[] overloads = methods.Where(m => m != tagged && m.Name == tagged.Name
                && Types(m).Length == Types(tagged).Length && (m.IsPublic || m.IsFamily || m.IsFamilyOrAssembly)).ToArray();
            // Clearing NewSlot makes the method take over the base method's vtable slot, so calls
            // through a base reference reach the dispatcher.
            ILGenerator il = builder.DefineMethod(tagged.Name, tagged.Attributes & ~MethodAttributes.NewSlot,
                tagged.ReturnType, Types(tagged)).GetILGenerator();
            // Most specific first (derives from more others); the tagged body last, untested.
            foreach (MethodInfo overload in overloads.OrderBy(m => -overloads.Count(o => Types(m)
                .Zip(Types(o), (mine, theirs) => theirs.IsAssignableFrom(mine)).All(fits => fits))).Append(tagged))
            {
                // For example, with f(Circle) and f(Shape), f(Circle) fits both and scores 2 while
                // f(Shape) scores 1, so f(Circle) is tested first.
                Label next = il.DefineLabel();
                Type[] wanted = Types(overload);
                // A failed isinst leaves null and brfalse skips to the next candidate, so a null
                // argument matches no overload and reaches the tagged body.
                for (short i = 1; i <= wanted.Length && overload != tagged; i++)
                {
                    il.Emit(OpCodes.Ldarg, i);
                    il.Emit(OpCodes.Isinst, wanted[i - 1]);
                    il.Emit(OpCodes.Brfalse, next);
                }
                il.Emit(OpCodes.Ldarg_0);
                for (short i = 1; i <= wanted.Length; i++)
                {
                    il.Emit(OpCodes.Ldarg, i);
                    il.Emit(OpCodes.Castclass, wanted[i - 1]);
                }
                // Call binds to exactly this method, so invoking the tagged body does not re-enter
                // the override.
                il.Emit(OpCodes.Call, overload);
                il.Emit(OpCodes.Ret);
                il.MarkLabel(next);
            }
        }
        return builder.CreateType();
    }
}
