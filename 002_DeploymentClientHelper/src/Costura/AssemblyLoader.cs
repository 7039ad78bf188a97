using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;

namespace Costura
{
    /// <summary>
    /// Resolves assemblies the runtime cannot find by loading deflate-compressed copies embedded as
    /// manifest resources.
    /// </summary>
    internal static class AssemblyLoader
    {
        /// <summary>
        /// Names that failed once are remembered, so later requests skip the search. The lock is
        /// needed because resolve events can arrive on several threads.
        /// </summary>
        static object nullCacheLock = new object();
        static Dictionary<string, bool> nullCache = new Dictionary<string, bool>();
        static Dictionary<string, string> assemblyNames = new Dictionary<string, string>();
        /// <summary>
        /// No entries are added, so embedded assemblies always load without symbols.
        /// </summary>
        static Dictionary<string, string> symbolNames = new Dictionary<string, string>();

        static AssemblyLoader()
        {
            // Keys are lower-case simple names. Satellite assemblies are prefixed with
            // CultureInfo.Name in its own casing, for example "zh-CN.", which matches the key
            // built in ReadFromEmbeddedResources.
            assemblyNames.Add("costura", "costura.costura.dll.compressed");
            assemblyNames.Add("de.microsoft.win32.taskscheduler.resources", "costura.de.microsoft.win32.taskscheduler.resources.dll.compressed");
            assemblyNames.Add("es.microsoft.win32.taskscheduler.resources", "costura.es.microsoft.win32.taskscheduler.resources.dll.compressed");
            assemblyNames.Add("fr.microsoft.win32.taskscheduler.resources", "costura.fr.microsoft.win32.taskscheduler.resources.dll.compressed");
            assemblyNames.Add("it.microsoft.win32.taskscheduler.resources", "costura.it.microsoft.win32.taskscheduler.resources.dll.compressed");
            assemblyNames.Add("microsoft.win32.taskscheduler", "costura.microsoft.win32.taskscheduler.dll.compressed");
            assemblyNames.Add("newtonsoft.json", "costura.newtonsoft.json.dll.compressed");
            assemblyNames.Add("pl.microsoft.win32.taskscheduler.resources", "costura.pl.microsoft.win32.taskscheduler.resources.dll.compressed");
            assemblyNames.Add("ru.microsoft.win32.taskscheduler.resources", "costura.ru.microsoft.win32.taskscheduler.resources.dll.compressed");
            assemblyNames.Add("zh-CN.microsoft.win32.taskscheduler.resources", "costura.zh-CN.microsoft.win32.taskscheduler.resources.dll.compressed");
        }

        /// <summary>
        /// A null culture compares equal to the invariant culture.
        /// </summary>
        static string CultureToString(System.Globalization.CultureInfo culture)
        {
            if (culture == null)
                return "";

            return culture.Name;
        }

        /// <summary>
        /// Matches on name and culture only. Version and public key are ignored, so any loaded
        /// version satisfies the request.
        /// </summary>
        static Assembly ReadExistingAssembly(AssemblyName name)
        {
            var currentDomain = AppDomain.CurrentDomain;
            var loadedAssemblies = currentDomain.GetAssemblies();

            foreach (var assembly in loadedAssemblies)
            {
                var assemblyName = assembly.GetName();
                if (string.Equals(assemblyName.Name, name.Name, StringComparison.InvariantCultureIgnoreCase) &&
                    string.Equals(CultureToString(assemblyName.CultureInfo), CultureToString(name.CultureInfo), StringComparison.InvariantCultureIgnoreCase))
                {
                    return assembly;
                }
            }

            return null;
        }

        static void CopyTo(Stream source, Stream destination)
        {
            var buffer = new byte[81920];
            int read;
            while ((read = source.Read(buffer, 0, buffer.Length)) != 0)
            {
                destination.Write(buffer, 0, read);
            }
        }

        static Stream LoadStream(string fullName) {
            var thisAssembly = Assembly.GetExecutingAssembly();

            // Compressed data is inflated fully into memory and rewound, because ReadStream needs
            // Length and DeflateStream cannot provide it.
            if (fullName.EndsWith(".compressed"))
            {
                using (var input = thisAssembly.GetManifestResourceStream(fullName))
                using (var deflateStream = new DeflateStream(input, CompressionMode.Decompress))
                {
                    var result = new MemoryStream();
                    CopyTo(deflateStream, result);
                    result.Position = 0;
                    return result;
                }
            }

            // Returns null when no resource has that name.
            return thisAssembly.GetManifestResourceStream(fullName);
        }

        static Stream LoadStream(Dictionary<string, string> resourceNames, string name) {
            string resourceName;
            if (resourceNames.TryGetValue(name, out resourceName)) {
                return LoadStream(resourceName);
            }
            return null;
        }

        static byte[] ReadStream(Stream stream)
        {
            var buffer = new byte[stream.Length];
            stream.Read(buffer, 0, buffer.Length);
            return buffer;
        }

        static Assembly ReadFromEmbeddedResources(Dictionary<string, string> assemblyNames, Dictionary<string, string> symbolNames, AssemblyName requestedAssemblyName)
        {
            // Example: culture "fr" and name "Microsoft.Win32.TaskScheduler.resources" give the
            // key "fr.microsoft.win32.taskscheduler.resources".
            var assemblyName = requestedAssemblyName.Name.ToLowerInvariant();
            if (requestedAssemblyName.CultureInfo != null && !string.IsNullOrEmpty(requestedAssemblyName.CultureInfo.Name))
            {
                assemblyName = requestedAssemblyName.CultureInfo.Name + "." + assemblyName;
            }

            byte[] assemblyData;
            using (var stream = LoadStream(assemblyNames, assemblyName))
            {
                // No embedded entry for this key, so the caller continues with other options.
                if(stream == null) {
                    return null;
                }
                assemblyData = ReadStream(stream);
            }

            using (var stream = LoadStream(symbolNames, assemblyName)) {
                if (stream != null) {
                    var symbolData = ReadStream(stream);
                    return Assembly.Load(assemblyData, symbolData);
                }
            }

            return Assembly.Load(assemblyData);
        }

        public static Assembly ResolveAssembly(object sender, ResolveEventArgs e)
        {
            lock (nullCacheLock)
            {
                if (nullCache.ContainsKey(e.Name))
                {
                    return null;
                }
            }

            var requestedAssemblyName = new AssemblyName(e.Name);
            var existingAssembly = ReadExistingAssembly(requestedAssemblyName);
            if (existingAssembly != null)
            {
                return existingAssembly;
            }

            var assembly = ReadFromEmbeddedResources(assemblyNames, symbolNames, requestedAssemblyName);
            if (assembly != null)
            {
                return assembly;
            }

            // Cached only after both lookups fail. From then on, the same full name returns null
            // at the check above, even if that assembly is loaded later.
            lock (nullCacheLock)
            {
                nullCache[e.Name] = true;
            }

            // When we're here, we did not find the assembly. Check if we're dealing with a retargetable reference
            if ((requestedAssemblyName.Flags & AssemblyNameFlags.Retargetable) != 0)
            {
                // Retargetable can't load by name - will throw System.IO.FileNotFoundException
                return Assembly.Load(requestedAssemblyName);
            }

            return null;
        }

        static int isAttached;

        /// <summary>
        /// Interlocked.Exchange ensures the handler is attached once, even with repeated or
        /// concurrent calls. The flag is never reset.
        /// </summary>
        public static void Attach()
        {
            var value = Interlocked.Exchange(ref isAttached, 1);
            if (value == 1)
            {
                return;
            }

            AppDomain.CurrentDomain.AssemblyResolve += ResolveAssembly;
        }
    }
}
