/*
 * Resolves assemblies for the linker from a cache keyed by simple assembly name, optionally
 * limited to an explicit list of allowed files. Each assembly cached through AddAndCacheAssembly
 * raises AssemblyCached and is registered with the exported-type resolver that backs the Windows
 * Runtime aware metadata resolver. When the base class ignores unresolved assemblies, failed names
 * are remembered and return null. Outside allowed-only mode, search directories grow as assemblies
 * are cached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;
using NiceIO;
using Unity.Cecil.Awesome;
using Unity.Cecil.Awesome.Comparers;

namespace AlreTro
{
    public class UnityAssemblyResolver : LocalDirectoryAssemblyResolver, Unity.Cecil.Awesome.IAssemblyResolver
    {
        private readonly ExportedTypeResolver _exportedTypeResolver;
        private readonly WindowsRuntimeAwareMetadataResolver _windowsRuntimeAwareMetadataResolver;

        /// <summary>
        /// Created on the first ignored failure; names in it are not retried and resolve to null.
        /// </summary>
        private HashSet<AssemblyNameReference> _unresolvedAssemblies;
        private readonly List<NPath> _allowedAssemblyPaths = new List<NPath>();

        public UnityAssemblyResolver()
            : base()
        {
            // We explicitly don't search the CWD or bin directories for assemblies.
            // We want to maintain the strict search path logic for Mono linker
            // and mimic the behaviour of the runtime resolution of a Unity project.
            RemoveSearchDirectory(".");
            RemoveSearchDirectory("bin");

            _exportedTypeResolver = new ExportedTypeResolver();
            _windowsRuntimeAwareMetadataResolver = new WindowsRuntimeAwareMetadataResolver(this, _exportedTypeResolver);
        }

        public void DisableExportedTypeResolver()
        {
            _exportedTypeResolver.Disabled = true;
        }

        /// <summary>
        /// Reads the flag from the link context, which is cast to UnityLinkContext once set; with
        /// no context the restriction is off.
        /// </summary>
        private bool AllowedAssembliesOnly => Context != null && ((UnityLinkContext) Context).AllowedAssembliesOnly;

        public MetadataResolver MetadataResolver => _windowsRuntimeAwareMetadataResolver;

        public override Mono.Cecil.AssemblyDefinition Resolve(AssemblyNameReference name, ReaderParameters parameters)
        {
            // Lookup is by simple name only, so a cached assembly satisfies any version or culture
            // of that name.
            if (!AssemblyCache.TryGetValue(name.Name, out var assembly))
            {
                if (_unresolvedAssemblies == null || !_unresolvedAssemblies.Contains(name))
                {
                    try
                    {
                        if (AllowedAssembliesOnly)
                        {
                            // In allowed-only mode the name must map to one of the allowed paths
                            // and that file must exist; otherwise the resolution fails the same
                            // way as a normal miss.
                            var resolvedName = AlreTro.AllowedAssembliesUtils.ResolveName(_allowedAssemblyPaths, name.Name, name.IsWindowsRuntime);
                            if (resolvedName == null)
                                throw new AssemblyResolutionException(name);
                            if (!File.Exists((string)resolvedName))
                                throw new AssemblyResolutionException(name);

                            assembly = AssemblyDefinition.ReadAssembly((string)resolvedName, parameters);
                        }
                        else
                        {
                            assembly = base.Resolve(name, parameters);
                        }

                        AddAndCacheAssembly(name.Name, assembly);
                    }
                    catch (AssemblyResolutionException)
                    {
                        // When failures are ignored, the name is recorded and assembly stays null,
                        // so the method returns null instead of throwing.
                        if (!IgnoreUnresolved)
                            throw;

                        if (_unresolvedAssemblies == null)
                            _unresolvedAssemblies = new HashSet<AssemblyNameReference>(new AssemblyNameReferenceComparer());

                        _unresolvedAssemblies.Add(name);
                    }
                }
            }

            return assembly;
        }

        public override AssemblyDefinition ResolveFromPath(string path, ReaderParameters parameters)
        {
            // The path must match an allowed path exactly; the error carries a name built from the
            // file name with version 0.0.
            if (AllowedAssembliesOnly && !_allowedAssemblyPaths.Contains((NPath)path))
                throw new AssemblyResolutionException(
                    new AssemblyNameReference(Path.GetFileNameWithoutExtension(path), new Version(0, 0)));

            return base.ResolveFromPath(path, parameters);
        }

        public override AssemblyDefinition CacheAssembly(AssemblyDefinition assembly)
        {
            // Returns the earlier instance when the name is already cached, so callers should use
            // the returned assembly rather than their argument.
            if (AssemblyCache.TryGetValue(assembly.Name.Name, out var cached))
                return cached;

            AddAndCacheAssembly(assembly.Name.Name, assembly);

            if (!AllowedAssembliesOnly)
            {
                // This will also cause the resolver to search the input directory for assemblies
                // that may be referenced by the currently cached assembly.
                AddSearchDirectory(Path.GetDirectoryName(assembly.MainModule.FileName));
            }

            return assembly;
        }

        private void AddAndCacheAssembly(string name, AssemblyDefinition assembly)
        {
            // Add throws on a duplicate name, which is why both callers check the cache first.
            AssemblyCache.Add(name, assembly);
            AssemblyCached?.Invoke(this, assembly);
            _exportedTypeResolver.AddAssembly(assembly);
        }

        public event EventHandler<string> SearchDirectoryAdded;
        public event EventHandler<AssemblyDefinition> AssemblyCached;

        /// <summary>
        /// This hides the base method rather than overriding it, so the event fires only when the
        /// method is called through this type, as CacheAssembly does.
        /// </summary>
        public void AddSearchDirectory(string path)
        {
            base.AddSearchDirectory(path);
            SearchDirectoryAdded?.Invoke(this, path);
        }

        IEnumerable<string> Unity.Cecil.Awesome.IAssemblyResolver.GetSearchDirectories()
        {
            return this.GetSearchDirectories();
        }

        public void AddAllowedAssemblyPath(IEnumerable<NPath> paths)
        {
            _allowedAssemblyPaths.AddRange(paths);
            // Hands over every winmd path in the whole allowed list, including paths added by
            // earlier calls.
            _windowsRuntimeAwareMetadataResolver.AddNotLoadedWinmdFiles(_allowedAssemblyPaths.Where(f => f.HasExtension("winmd")).ToStringPaths());
        }

        public bool IsAssemblyCached(AssemblyNameReference assemblyName)
        {
            return AssemblyCache.ContainsKey(assemblyName.Name);
        }

        /// <summary>
        /// Applies the same allowed-path check, then loads through GetAssembly without calling
        /// AddAndCacheAssembly, so no AssemblyCached event or exported-type registration happens
        /// here.
        /// </summary>
        public AssemblyDefinition ResolveFromPathNoCache(NPath path, ReaderParameters parameters)
        {
            if (AllowedAssembliesOnly && !_allowedAssemblyPaths.Contains(path))
                throw new AssemblyResolutionException(
                    new AssemblyNameReference(path.FileNameWithoutExtension, new Version(0, 0)));

            return GetAssembly((string)path, parameters);
        }
    }
}
