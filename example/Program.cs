// Does what a COM client of the helper does: creates the class registered under the ProgId
// Proxy.OnDemandManager.Helper and calls one of its methods.
// Usage: mono example/bin/Debug/net48/Example.exe METHOD [ARGS...]
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Proxy.OnDemandMgr.Helper;

static class Program
{
    static void Main(string[] args)
    {
        var assembly = typeof(IProxyOnDemandMgrHelper).Assembly;
        // The .NET Framework runs the helper's module initializer, which serves its embedded
        // assemblies, as the assembly loads; Mono runs it only when asked.
        RuntimeHelpers.RunModuleConstructor(assembly.ManifestModule.ModuleHandle);
        var type = assembly.GetTypes().First(t => t.GetCustomAttribute<ProgIdAttribute>()?.Value == "Proxy.OnDemandManager.Helper");
        var helper = Activator.CreateInstance(type);
        var result = type.GetMethod(args[0]).Invoke(helper, args.Skip(1).ToArray<object>());
        if (result is Task<int> task)
        {
            result = task.Result;
        }
        Console.WriteLine(Show(result));
    }

    // Compiled at its first call, after the module initializer: naming the helper's class in Main
    // would load it, and the assemblies it uses, before that.
    static object Show(object result)
    {
        return result is byte[] bytes ? ProxyOnDemandMgrHelperClass.ByteArrayToThumbprintString(bytes) : result;
    }
}
