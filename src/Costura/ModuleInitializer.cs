// What Costura's weaver adds to a processed assembly: a module initializer that attaches the
// AssemblyLoader, so the embedded assemblies are served before any type that uses them loads.
namespace Costura
{
    static class ModuleInitializer
    {
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Initialize()
        {
            AssemblyLoader.Attach(true);
        }
    }
}

namespace System.Runtime.CompilerServices
{
    // net48 lacks the attribute that the compiler looks for by name.
    [AttributeUsage(AttributeTargets.Method)]
    sealed class ModuleInitializerAttribute : Attribute
    {
    }
}
