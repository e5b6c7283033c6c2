/*
 * Resolves assembly loads that the runtime cannot satisfy on its own by serving them from this
 * assembly's embedded resources. Attach hooks ResolveAssembly onto the current AppDomain's
 * AssemblyResolve event at most once. Each resolve request then checks, in order, a cache of names
 * already known to fail, the assemblies already loaded in the domain, and the resource table that
 * the static constructor fills. Resources whose names end in ".compressed" are
 * deflate-decompressed into memory before Assembly.Load. Names that fail are recorded under a
 * lock, so repeated requests for them return null without touching resources.
 */
#pragma warning disable 1591

namespace Costura
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Threading;

    static class AssemblyLoader
    {
        /// <summary>
        /// Guards nullCache only. The two name tables are filled once in the static constructor and
        /// only read afterwards, so they are used without this lock.
        /// </summary>
        static object nullCacheLock = new object();
        /// <summary>
        /// Negative cache keyed by the full requested display name string, so two versions of one
        /// assembly get separate entries. The bool value is never read; only key presence matters.
        /// </summary>
        static Dictionary<string, bool> nullCache = new Dictionary<string, bool>();
        /// <summary>
        /// Maps a lowercase simple name, with a culture prefix for satellite assemblies, to the
        /// manifest resource name that holds that assembly's bytes.
        /// </summary>
        static Dictionary<string, string> assemblyNames = new Dictionary<string, string>();
        /// <summary>
        /// Uses the same key scheme as assemblyNames. When a key is present, the symbol bytes are
        /// passed to Assembly.Load together with the assembly bytes.
        /// </summary>
        static Dictionary<string, string> symbolNames = new Dictionary<string, string>();

        /// <summary>
        /// Every key here is lowercase because GetAssemblyResourceName lowercases the requested
        /// name before the lookup.
        /// </summary>
        static AssemblyLoader()
        {
            assemblyNames.Add("costura", "costura.costura.dll.compressed");
            assemblyNames.Add("microsoft.web.administration", "costura.microsoft.web.administration.dll.compressed");
            assemblyNames.Add("microsoft.win32.registry", "costura.microsoft.win32.registry.dll.compressed");
            assemblyNames.Add("proxysdklogging", "costura.proxysdklogging.dll.compressed");
            assemblyNames.Add("prxcertificatelib", "costura.prxcertificatelib.dll.compressed");
            assemblyNames.Add("system.buffers", "costura.system.buffers.dll.compressed");
            assemblyNames.Add("system.diagnostics.eventlog", "costura.system.diagnostics.eventlog.dll.compressed");
            assemblyNames.Add("system.formats.asn1", "costura.system.formats.asn1.dll.compressed");
            assemblyNames.Add("system.memory", "costura.system.memory.dll.compressed");
            assemblyNames.Add("system.numerics.vectors", "costura.system.numerics.vectors.dll.compressed");
            assemblyNames.Add("system.reflection.typeextensions", "costura.system.reflection.typeextensions.dll.compressed");
            assemblyNames.Add("system.runtime.compilerservices.unsafe", "costura.system.runtime.compilerservices.unsafe.dll.compressed");
            assemblyNames.Add("system.security.accesscontrol", "costura.system.security.accesscontrol.dll.compressed");
            assemblyNames.Add("system.security.principal.windows", "costura.system.security.principal.windows.dll.compressed");
            assemblyNames.Add("system.serviceprocess.servicecontroller", "costura.system.serviceprocess.servicecontroller.dll.compressed");
        }

        /// <summary>
        /// Returns "" for null, so a missing culture compares equal to the invariant culture, whose
        /// Name is also "".
        /// </summary>
        static string CultureToString(CultureInfo culture)
        {
            if (culture == null)
            {
                return string.Empty;
            }

            return culture.Name;
        }

        /// <summary>
        /// Matches loaded assemblies on simple name and culture only, case-insensitively, and
        /// ignores version and public key token. A request for System.Memory 4.0.1 is therefore
        /// answered by a loaded System.Memory 4.0.0. The first match in GetAssemblies order wins,
        /// and null means nothing matched.
        /// </summary>
        static Assembly ReadExistingAssembly(AssemblyName name)
        {
            var currentDomain = AppDomain.CurrentDomain;

            var loadedAssemblies = currentDomain.GetAssemblies();

            foreach (var assembly in loadedAssemblies)
            {
                var an = assembly.GetName();

                if (string.Equals(an.Name, name.Name, StringComparison.InvariantCultureIgnoreCase) && string.Equals(CultureToString(an.CultureInfo), CultureToString(name.CultureInfo), StringComparison.InvariantCultureIgnoreCase))
                {
                    return assembly;
                }
            }

            return null;
        }

        /// <summary>
        /// Builds the lookup key. A neutral "System.Memory" becomes "system.memory", and the same
        /// name with culture "de" becomes "de.system.memory".
        /// </summary>
        static string GetAssemblyResourceName(AssemblyName requestedAssemblyName)
        {
            var resourceName = requestedAssemblyName.Name.ToLowerInvariant();
		
			if (requestedAssemblyName.CultureInfo != null && !string.IsNullOrEmpty(requestedAssemblyName.CultureInfo.Name))
            {
                resourceName = (CultureToString(requestedAssemblyName.CultureInfo) + "." + resourceName).ToLowerInvariant();
            }

            return resourceName;
        }

        /// <summary>
        /// Copies in 81920-byte chunks until Read returns 0, which marks the end of the source.
        /// </summary>
        static void CopyTo(Stream source, Stream destination)
        {
            var buffer = new byte[81920];
            int read;

            while ((read = source.Read(buffer, 0, buffer.Length)) != 0)
            {
                destination.Write(buffer, 0, read);
            }
        }

        /// <summary>
        /// The caller owns and disposes the returned stream. For compressed resources it is a
        /// rewound MemoryStream that is independent of the manifest stream.
        /// </summary>
        static Stream LoadStream(string fullName)
        {
            var executingAssembly = Assembly.GetExecutingAssembly();

            if (fullName.EndsWith(".compressed"))
            {
                // Both the resource stream and the deflate stream are disposed on leaving this
                // block, which is why the data is copied out in full first.
                using (var compressedStream = executingAssembly.GetManifestResourceStream(fullName))
                using (var deflateStream = new DeflateStream(compressedStream, CompressionMode.Decompress))
                {
                    var memoryStream = new MemoryStream();
                    CopyTo(deflateStream, memoryStream);
                    // Rewinds to the start so the caller reads the decompressed bytes from the
                    // beginning.
                    memoryStream.Position = 0;

                    return memoryStream;
                }
            }
            // For an uncompressed resource the manifest stream is returned directly; it is null if
            // no resource has that name.
            return executingAssembly.GetManifestResourceStream(fullName);
        }

        /// <summary>
        /// Returns null when the key is absent, which tells the caller there is no embedded copy.
        /// </summary>
        static Stream LoadStream(Dictionary<string, string> resourceNames, string name)
        {
            if (resourceNames.TryGetValue(name, out var resourceName))
            {
                return LoadStream(resourceName);
            }

            return null;
        }

        /// <summary>
        /// Copies from the stream's current position to its end and returns those bytes.
        /// </summary>
        static byte[] ReadStream(Stream stream)
        {
            using (var ms = new MemoryStream())
            {
                stream.CopyTo(ms);

                return ms.ToArray();
            }
        }

        /// <summary>
        /// The parameters shadow the static fields of the same names; ResolveAssembly passes those
        /// fields in.
        /// </summary>
        static Assembly ReadFromEmbeddedResources(Dictionary<string, string> assemblyNames, Dictionary<string, string> symbolNames, AssemblyName requestedAssemblyName)
        {
            var assemblyName = GetAssemblyResourceName(requestedAssemblyName);

            byte[] assemblyData;
            // A using statement accepts a null resource, so the null check can sit inside the
            // block.
            using (var stream = LoadStream(assemblyNames, assemblyName))
            {
                if (stream == null)
                {
                    return null;
                }

                assemblyData = ReadStream(stream);
            }

            using (var stream = LoadStream(symbolNames, assemblyName))
            {
                if (stream != null)
                {
                    var symbolData = ReadStream(stream);
                    return Assembly.Load(assemblyData, symbolData);
                }
            }

            return Assembly.Load(assemblyData);
        }

        /// <summary>
        /// Order matters: cached failures return first, then already loaded assemblies are reused,
        /// then the embedded resources are tried. Only after all of these fail is the Retargetable
        /// fallback attempted.
        /// </summary>
        public static Assembly ResolveAssembly(object sender, ResolveEventArgs e)
        {
            var name = e.Name;
            // Parsing the full name here means a malformed name throws before any cache lookup.
            var requestedAssemblyName = new AssemblyName(name);

            lock (nullCacheLock)
            {
                if (nullCache.ContainsKey(name))
                {
                    return null;
                }
            }

            var assembly = ReadExistingAssembly(requestedAssemblyName);

            if (assembly != null)
            {
                return assembly;
            }

            assembly = ReadFromEmbeddedResources(assemblyNames, symbolNames, requestedAssemblyName);

            if (assembly == null)
            {
                // The failure is cached before the Retargetable Assembly.Load below. If that load
                // fires AssemblyResolve again for the same name, the nested call returns null at
                // once instead of recursing.
                lock (nullCacheLock)
                {
                    nullCache[name] = true;
                }

                if (requestedAssemblyName.Flags.HasFlag(AssemblyNameFlags.Retargetable))
                {
                    // This is for assembly binding that uses Retargetable assemblies, AssemblyName flags: 0x100 
                    assembly = Assembly.Load(requestedAssemblyName);
                }
            }

            return assembly;
        }

        /// <summary>
        /// Interlocked.Exchange lets only the first call proceed. A later call returns without
        /// subscribing, even if the first call passed false.
        /// </summary>
        public static void Attach(bool subscribe)
        {
            if (Interlocked.Exchange(ref isAttached, 1) == 1)
            {
                return;
            }

            if (subscribe)
            {
                var appDomain = AppDomain.CurrentDomain;
                appDomain.AssemblyResolve += ResolveAssembly;
            }
        }

        /// <summary>
        /// 0 until the first Attach call, then 1 permanently.
        /// </summary>
        static int isAttached;
    }
}
#pragma warning restore 1591
