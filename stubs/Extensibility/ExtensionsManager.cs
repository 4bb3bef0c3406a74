// Stand-in for the outside extension loader (Privobex.BuildMaster.Extensibility.ExtensionsManager): reports the extension files found under the configured paths and finds operations by name.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.Extensibility.Operations;

namespace Privobex.BuildMaster.Extensibility
{
    /// <summary>
    /// Scans the extensions path (and the built-in extensions path) for extension files: an assembly
    /// (<c>Name.dll</c>) is loaded and reports its assembly version; a package (<c>Name-1.2.3.upack</c> or
    /// <c>.bmx</c>) reports the version in its file name and counts as loaded when it has one.
    /// </summary>
    public static class ExtensionsManager
    {
        private static readonly object sync = new object();
        private static Task<ExtensionInfo[]> scan = Task.FromResult(new ExtensionInfo[0]);

        public static void SetEnvironmentConfiguration(string extensionsPath, string cachePath, string builtInExtensionsPath, bool useNewLoader)
        {
            lock (sync)
                scan = Task.Run(() => Scan(extensionsPath, builtInExtensionsPath));
        }

        public static Task WaitForInitializationAsync()
        {
            lock (sync)
                return scan;
        }

        public static IEnumerable<ExtensionInfo> GetExtensions()
        {
            Task<ExtensionInfo[]> current;
            lock (sync)
                current = scan;
            return current.GetAwaiter().GetResult();
        }

        /// <summary>
        /// Returns the operation type for <c>ns::name</c> that the calling program (namespace "BuildMaster" or none) or a
        /// loaded extension assembly (namespace equal to the extension name, or none) provides, or null; the program's own
        /// come first. A type matches when its name is the operation name without dashes, with or without the suffix
        /// "Operation" (Create-File: CreateFileOperation).
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Type TryGetOperation(string ns, string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;

            var assemblies = GetExtensions().Where(ext => ext.Assembly != null && (string.IsNullOrEmpty(ns) || string.Equals(ns, ext.Name, StringComparison.OrdinalIgnoreCase))).Select(ext => ext.Assembly);
            if (string.IsNullOrEmpty(ns) || string.Equals(ns, "BuildMaster", StringComparison.OrdinalIgnoreCase))
                assemblies = assemblies.Prepend(Assembly.GetCallingAssembly());

            var bare = name.Replace("-", string.Empty);
            foreach (var assembly in assemblies)
            {
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException ex)
                {
                    types = ex.Types.Where(t => t != null).ToArray();
                }

                var match = types.FirstOrDefault(t => !t.IsAbstract && typeof(Operation).IsAssignableFrom(t)
                    && (string.Equals(t.Name, bare, StringComparison.OrdinalIgnoreCase) || string.Equals(t.Name, bare + "Operation", StringComparison.OrdinalIgnoreCase)));
                if (match != null)
                    return match;
            }

            return null;
        }

        private static ExtensionInfo[] Scan(params string[] paths)
        {
            var found = new List<ExtensionInfo>();
            foreach (var path in paths.Where(p => !string.IsNullOrWhiteSpace(p) && Directory.Exists(p)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                foreach (var file in Directory.EnumerateFiles(path).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                {
                    var ext = Path.GetExtension(file).ToLowerInvariant();
                    if (ext == ".dll")
                        found.Add(LoadAssembly(file));
                    else if (ext == ".upack" || ext == ".bmx")
                        found.Add(ReadPackage(file));
                }
            }

            return found.ToArray();
        }

        private static ExtensionInfo LoadAssembly(string file)
        {
            var name = Path.GetFileNameWithoutExtension(file);
            try
            {
                var assembly = Assembly.LoadFrom(file);
                return new ExtensionInfo(name, file, new ExtensionLoadResult(true, assembly.GetName().Version), assembly);
            }
            catch (Exception ex)
            {
                Logger.Warning($"Extension {file} could not be loaded: {ex.Message}");
                return new ExtensionInfo(name, file, new ExtensionLoadResult(false, null), null);
            }
        }

        private static ExtensionInfo ReadPackage(string file)
        {
            var match = Regex.Match(Path.GetFileNameWithoutExtension(file), @"^(?<n>.+?)-(?<v>\d+(\.\d+){1,3})$");
            if (match.Success)
                return new ExtensionInfo(match.Groups["n"].Value, file, new ExtensionLoadResult(true, Version.Parse(match.Groups["v"].Value)), null);

            Logger.Warning($"Extension {file} could not be loaded: its file name carries no version (expected Name-1.2.3{Path.GetExtension(file)}).");
            return new ExtensionInfo(Path.GetFileNameWithoutExtension(file), file, new ExtensionLoadResult(false, null), null);
        }
    }

    public sealed class ExtensionInfo
    {
        internal ExtensionInfo(string name, string path, ExtensionLoadResult loadResult, Assembly assembly)
        {
            this.Name = name;
            this.Path = path;
            this.LoadResult = loadResult;
            this.Assembly = assembly;
        }

        public string Name { get; }
        public string Path { get; }
        public ExtensionLoadResult LoadResult { get; }
        internal Assembly Assembly { get; }
    }

    public sealed class ExtensionLoadResult
    {
        internal ExtensionLoadResult(bool loaded, Version version)
        {
            this.Loaded = loaded;
            this.Version = version;
        }

        public bool Loaded { get; }
        public Version Version { get; }
    }
}
