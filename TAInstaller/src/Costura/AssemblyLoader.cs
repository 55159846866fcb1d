/*
 * Resolves assemblies the runtime cannot find by loading them from resources embedded in the
 * executing assembly. Attach adds ResolveAssembly to AppDomain.AssemblyResolve. Each request first
 * checks nullCache, then reuses an already-loaded assembly with the same name and culture, then
 * looks up a resource through the table built in the static constructor, keyed by the lowercase
 * name with any culture prefixed. Resources ending in .zip are inflated with DeflateStream into
 * memory before Assembly.Load, and a symbol resource from symbolNames is loaded with them when one
 * is present. Names that resolve to nothing are cached under nullCacheLock so repeat requests
 * return null at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;

namespace Costura
{
    internal static class AssemblyLoader
    {
        /// <summary>
        /// Guards nullCache, which ResolveAssembly both reads and writes; the two name maps are
        /// written only in the static constructor.
        /// </summary>
        private static readonly object nullCacheLock = new object();

        /// <summary>
        /// Keyed by the full requested display name, so two versions of one assembly get separate
        /// entries; the bool is never read, only whether the key is present.
        /// </summary>
        private static readonly Dictionary<string, bool> nullCache = new Dictionary<string, bool>();

        /// <summary>
        /// Maps a lowercase simple name, prefixed by its culture for satellite assemblies, to a
        /// manifest resource name; the default comparer is case-sensitive, so keys must match
        /// exactly the form ReadFromEmbeddedResources builds.
        /// </summary>
        private static readonly Dictionary<string, string> assemblyNames = new Dictionary<string, string>();
        private static readonly Dictionary<string, string> symbolNames = new Dictionary<string, string>();

        /// <summary>
        /// Maps a null culture to the empty string, so a neutral request matches an assembly with
        /// the invariant culture, whose Name is also empty.
        /// </summary>
        private static string CultureToString(System.Globalization.CultureInfo culture)
        {
            if (culture == null)
            {
                return "";
            }
            return culture.Name;
        }

        /// <summary>
        /// Scans assemblies already in the AppDomain by simple name and culture, both ignoring
        /// case; version and public key token are not compared, so the first loaded match of any
        /// version is returned.
        /// </summary>
        private static Assembly ReadExistingAssembly(AssemblyName name)
        {
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            foreach (var a in assemblies)
            {
                var aN = a.GetName();
                if (string.Equals(aN.Name, name.Name, StringComparison.OrdinalIgnoreCase) && string.Equals(CultureToString(aN.CultureInfo), CultureToString(name.CultureInfo), StringComparison.OrdinalIgnoreCase))
                {
                    return a;
                }
            }
            return null;
        }

        /// <summary>
        /// Copies in 81920-byte chunks until Read returns 0, which marks end of stream.
        /// </summary>
        private static void CopyTo(Stream source, Stream destination)
        {
            var buffer = new byte[81920];
            int count;
            while ((count = source.Read(buffer, 0, buffer.Length)) != 0)
            {
                destination.Write(buffer, 0, count);
            }
        }

        /// <summary>
        /// For .zip names the whole resource is inflated into a MemoryStream rewound to position 0,
        /// so it stays readable after the resource and deflate streams are disposed; other names
        /// return the resource stream directly, which is null when no such resource exists.
        /// </summary>
        private static Stream LoadStream(string fullName)
        {
            Assembly a = Assembly.GetExecutingAssembly();

            if (fullName.EndsWith(".zip"))
            {
                using (var stream = a.GetManifestResourceStream(fullName))
                {
                    using (var deflateStream = new DeflateStream(stream, CompressionMode.Decompress))
                    {
                        var memStream = new MemoryStream();
                        CopyTo(deflateStream, memStream);
                        memStream.Position = 0;
                        return memStream;
                    }
                }
            }
            return a.GetManifestResourceStream(fullName);
        }

        /// <summary>
        /// Returns null when the name has no entry in the given map, so callers handle an unmapped
        /// name the same way as a missing resource.
        /// </summary>
        private static Stream LoadStream(Dictionary<string, string> resourceNames, string name)
        {
            string resourceName;
            if (resourceNames.TryGetValue(name, out resourceName))
            {
                return LoadStream(resourceName);
            }
            return null;
        }


        /// <summary>
        /// Sizes the buffer from stream.Length and fills it with a single Read call, so it depends
        /// on a stream that reports its length, such as the MemoryStream built for .zip resources.
        /// </summary>
        private static byte[] ReadStream(Stream stream)
        {
            var buffer = new byte[stream.Length];
            stream.Read(buffer, 0, buffer.Length);
            return buffer;
        }


        private static Assembly ReadFromEmbeddedResources(Dictionary<string, string> assemblyNames, Dictionary<string, string> symbolNames, AssemblyName requestedAssemblyName)
        {
            var assemblyName = requestedAssemblyName.Name.ToLowerInvariant();
            // Example: Microsoft.Win32.TaskScheduler.resources with culture zh-CN becomes
            // zh-CN.microsoft.win32.taskscheduler.resources; only the simple name is lowercased,
            // so the culture keeps its case, as the static constructor's key does.
            if (requestedAssemblyName.CultureInfo != null && !string.IsNullOrEmpty(requestedAssemblyName.CultureInfo.Name))
            {
                assemblyName = string.Format("{0}.{1}", requestedAssemblyName.CultureInfo.Name, assemblyName);
            }

            byte[] assemblyData;
            // A using block accepts a null stream, and the check inside returns before any read.
            using (var stream = LoadStream(assemblyNames, assemblyName))
            {
                if (stream == null)
                {
                    return null;
                }
                assemblyData = ReadStream(stream);
            }

            // Symbol bytes stored under the same key are passed to Assembly.Load together with the
            // image; otherwise only the image is loaded.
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

        public static Assembly ResolveAssembly(object sender, ResolveEventArgs e)
        {
            // Checked first, so a name already known to be missing skips both the AppDomain scan
            // and the resource lookup.
            lock (nullCacheLock)
            {
                if (nullCache.ContainsKey(e.Name))
                {
                    return null;
                }
            }

            var name = new AssemblyName(e.Name);

            var existingAssembly = ReadExistingAssembly(name);
            if (existingAssembly != null)
            {
                return existingAssembly;
            }


            var assembly = ReadFromEmbeddedResources(assemblyNames, symbolNames, name);

            if (assembly == null)
            {
                // Recorded before the Retargetable fallback runs, so the entry stays whether or
                // not that load succeeds.
                lock (nullCacheLock)
                {
                    nullCache[e.Name] = true;
                }

                // This is an exact equality test: a name carrying Retargetable together with any
                // other flag does not take this path.
                if (name.Flags == AssemblyNameFlags.Retargetable)
                {
                    assembly = Assembly.Load(name);
                }
            }

            return assembly;
        }

        /// <summary>
        /// Fills assemblyNames before any member of the class runs; each key has the form
        /// ReadFromEmbeddedResources builds, and each value ends in .zip, so LoadStream inflates
        /// it.
        /// </summary>
        static AssemblyLoader()
        {
            assemblyNames.Add("commonhelperlibrary", "costura.commonhelperlibrary.exe.zip");
            assemblyNames.Add("de.microsoft.win32.taskscheduler.resources", "costura.de.microsoft.win32.taskscheduler.resources.dll.zip");
            assemblyNames.Add("es.microsoft.win32.taskscheduler.resources", "costura.es.microsoft.win32.taskscheduler.resources.dll.zip");
            assemblyNames.Add("fr.microsoft.win32.taskscheduler.resources", "costura.fr.microsoft.win32.taskscheduler.resources.dll.zip");
            assemblyNames.Add("it.microsoft.win32.taskscheduler.resources", "costura.it.microsoft.win32.taskscheduler.resources.dll.zip");
            assemblyNames.Add("microsoft.identitymodel.jsonwebtokens", "costura.microsoft.identitymodel.jsonwebtokens.dll.zip");
            assemblyNames.Add("microsoft.identitymodel.logging", "costura.microsoft.identitymodel.logging.dll.zip");
            assemblyNames.Add("microsoft.identitymodel.tokens", "costura.microsoft.identitymodel.tokens.dll.zip");
            assemblyNames.Add("microsoft.win32.taskscheduler", "costura.microsoft.win32.taskscheduler.dll.zip");
            assemblyNames.Add("newtonsoft.json", "costura.newtonsoft.json.dll.zip");
            assemblyNames.Add("pl.microsoft.win32.taskscheduler.resources", "costura.pl.microsoft.win32.taskscheduler.resources.dll.zip");
            assemblyNames.Add("ru.microsoft.win32.taskscheduler.resources", "costura.ru.microsoft.win32.taskscheduler.resources.dll.zip");
            assemblyNames.Add("system.identitymodel.tokens.jwt", "costura.system.identitymodel.tokens.jwt.dll.zip");
            assemblyNames.Add("versioncataloglib", "costura.versioncataloglib.dll.zip");
            assemblyNames.Add("zh-CN.microsoft.win32.taskscheduler.resources", "costura.zh-CN.microsoft.win32.taskscheduler.resources.dll.zip");
        }

        /// <summary>
        /// Loads requested before this call are not served from resources, and calling it twice
        /// adds the handler twice.
        /// </summary>
        public static void Attach()
        {
            AppDomain.CurrentDomain.AssemblyResolve += ResolveAssembly;
        }
    }
}
