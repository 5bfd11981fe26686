/*
 * Extends the Mono.Linker link context with one shared resolver, extra trackers and the option
 * switches for a linker run. The constructor ties the resolver and reader parameters to each
 * other, passes a factory so the base builds a UnityAnnotationStore and UnityTracer, and wraps the
 * base reflection pattern recorder so analytics also gets every report. Assemblies enter through
 * Load or Resolve, are cached by the resolver, and get symbols and a default action on first
 * sight. GetAssemblies and HasAssembly read whatever the annotation store holds. The snapshot
 * paths all derive from a root that only SetupSnapshotOutput sets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Linker;
using NiceIO;
using AlreTro.Analytics;
using AlreTro.Api;
using AlreTro.Diagnostic;
using AlreTro.Modification.Stats;

namespace AlreTro
{
    /// <summary>
    /// Implementing IAssemblyLoader lets code typed against that interface load and resolve
    /// assemblies through this context.
    /// </summary>
    public class UnityLinkContext : LinkContext, Unity.Cecil.Awesome.IAssemblyLoader
    {
        /// <summary>
        /// Kept as the concrete type so the lazy projections and Load's caching can use it without
        /// a cast.
        /// </summary>
        private UnityAssemblyResolver _unityResolver;
        private WindowsRuntimeProjections _windowsRuntimeProjections;
        /// <summary>
        /// Both sets deduplicate with the comparers given to the constructor, so two reference
        /// objects count once if the comparer calls them equal.
        /// </summary>
        private HashSet<TypeReference> _unresolvedTypes;
        private HashSet<MethodReference> _unresolvedMethods;
        private readonly IL2CPP.Common.AssemblyDependenciesComponent _assemblyDependencies;

        public MethodGraph.DependencyGraph DependencyGraph { get; set; }

        /// <summary>
        /// Creates a fresh resolver and delegates to the main constructor.
        /// </summary>
        public UnityLinkContext(Pipeline pipeline, IEqualityComparer<TypeReference> typeComparer, IEqualityComparer<MethodReference> methodComparer)
            : this(pipeline, new UnityAssemblyResolver(), typeComparer, methodComparer)
        {
        }

        /// <summary>
        /// The reader parameters carry this resolver and its metadata resolver, and Windows Runtime
        /// projections are switched on for every read that uses them.
        /// </summary>
        public UnityLinkContext(Pipeline pipeline, UnityAssemblyResolver resolver, IEqualityComparer<TypeReference> typeComparer, IEqualityComparer<MethodReference> methodComparer) : base(pipeline, resolver, new ReaderParameters
        {
            AssemblyResolver = resolver,
            MetadataResolver = resolver.MetadataResolver,
            ApplyWindowsRuntimeProjections = true
        }, new UnityUnintializedContextFactory())
        {
            _unityResolver = resolver;
            _assemblyDependencies = new IL2CPP.Common.AssemblyDependenciesComponent(true);
            _unresolvedTypes = new HashSet<TypeReference>(typeComparer);
            _unresolvedMethods = new HashSet<MethodReference>(methodComparer);

            // Hands the same parameters back to the resolver, so assemblies it reads on its own
            // get the same settings, projection flag included, as those read through Load.
            resolver.ReaderParameters = ReaderParameters;

            Features = new Features();
            ModificationTracker = new ModificationTracker(this);
            EngineStripping = new EngineStripping.EngineStrippingContext(this);
            ReflectionTracker = new Reflection.ReflectionTracker(this);
            // Wraps the recorder the base constructor set up. Analytics is only assigned on the
            // next line, which works because the wrapper reads it when a pattern is reported, not
            // when it is built.
            ReflectionPatternRecorder = new UnityLoggingReflectionPatternRecorder(this, ReflectionPatternRecorder);
            Analytics = new AnalyticsService(this);
            PredictableOutputAssemblies = new HashSet<AssemblyDefinition>();
            SweepReports = new List<SweepReport>();

            // Seeds three base type names with empty sets, so code filling these keys always finds
            // a set to add to.
            TypesParseFromDescriptors = new Dictionary<string, HashSet<TypeDefinition>>()
            {
                { "UnityEngine.MonoBehaviour", new HashSet<TypeDefinition>() },
                { "UnityEngine.Component", new HashSet<TypeDefinition>() },
                { "UnityEngine.ScriptableObject", new HashSet<TypeDefinition>() },
            };

    		// Empty rather than null, so GetRootAssemblies returns an empty array until a caller
    		// sets roots.
    		RootAssemblies = Array.Empty<NPath>();
        }

        public WindowsRuntimeProjections WindowsRuntimeProjections
        {
            get
            {
                // Built on first read from the context's resolver and reused after that.
                if (_windowsRuntimeProjections == null)
                {
                    _windowsRuntimeProjections = new WindowsRuntimeProjections(_unityResolver);
                }

                return _windowsRuntimeProjections;
            }
        }

        /// <summary>
        /// The annotation and tracer casts hold because the factory creates these subclasses. The
        /// Pipeline cast holds only when a UnityPipeline was passed to the constructor.
        /// </summary>
        public new UnityAnnotationStore Annotations => (UnityAnnotationStore)base.Annotations;
        public new UnityTracer Tracer => (UnityTracer)base.Tracer;
        public new UnityPipeline Pipeline { get { return (UnityPipeline)base.Pipeline; } }
        public new UnityAssemblyResolver Resolver => (UnityAssemblyResolver)base.Resolver;
        public NPath[] DescriptorDirectories { get; set; } = null;

        public Features Features { get; private set; }

        public ModificationTracker ModificationTracker { get; private set; }

        public EngineStripping.EngineStrippingContext EngineStripping { get; private set; }

        public AnalyticsService Analytics { get; private set; }

        public Reflection.ReflectionTracker ReflectionTracker { get; private set; }

        public ICollection<TypeReference> UnresolvedTypes { get { return _unresolvedTypes; } }
        public ICollection<MethodReference> UnresolvedMethods { get { return _unresolvedMethods; } }

        public IL2CPP.Common.AssemblyDependenciesComponent AssemblyDependencies { get { return _assemblyDependencies; } }

        public HashSet<AssemblyDefinition> PredictableOutputAssemblies { get; private set; }
        public NPath SnapshotRunRootDirectory { get; private set; }
        /// <summary>
        /// All three are null until SetupSnapshotOutput has set the root, because of the
        /// null-conditional Combine.
        /// </summary>
        public NPath SnapshotRunInputDirectory => SnapshotRunRootDirectory?.Combine("input");
        public NPath SnapshotRunOutputDirectory => SnapshotRunRootDirectory?.Combine("output");
        public NPath TestBundleRunDirectory => SnapshotRunRootDirectory?.Combine("testbundle");

        public NPath DiagnosticsOutputDirectory => OutputDirectory.ToNPath().Combine("AlreTro_Diagnostics");

        public NPath ProfilerOutputPath { get; set; }

        public TinyProfiler.TinyProfiler2 TinyProfiler { get; set; }

        public DotnetRuntime DotnetRuntime { get; set; }
        public IL2CPP.Common.Profiles.RuntimeProfile DotnetProfile { get; set; }
        public IL2CPP.Common.Architecture Architecture { get; set; }
        public IL2CPP.Common.RuntimePlatform Platform { get; set; }

        public bool EnableEngineModuleStripping { get; set; }
        public bool DisableEngineModuleSupport { get; set; }

        public bool KeepOverloadsOfRequiredByNative { get; set; }
        public bool DisableRequiredByNativeForFieldsAndProperties { get; set; } = false;

        public bool IncludeUnityEngine { get; set; }
        public bool NoSweepMode { get; set; } = false;

        public bool KeepLinkTimeAttributes { get; set; } = false;

        public NPath EngineModulesAssetFile { get; set; }
        public NPath EditorDataFile { get; set; }

        public UnityRootResolutionStrategy UnityRootStrategy { get; set; }

        public HashSet<EngineStrippingFlags> EngineStrippingFlags { get; set; }

        public bool TinyStandardGenerationMode { get; set; }

        public bool EnableLegacyStructLayoutMarkingBehavior { get; set; } = false;

        public bool EnableImprovedReflection { get; set; } = false;

        internal List<SweepReport> SweepReports { get; private set; }

        public bool EnableDebugger { get; set; } = false;

        public NPath DependenciesFile { get; set; }
        public bool EnableReport { get; set; }

        public bool EnableAnalytics { get; set; }

        public bool AllowedAssembliesOnly { get; set; }

        public bool GeneratePreservations { get; set; }

        public bool Silent { get; set; } = false;

        public bool UseEditorOptions { set; get; }

        public RuleSet RuleSet { get; set; }
        public bool AllowVisibilityChanges { get; set; }
        public bool SkipModificationExceptions { get; set; }
        public AssemblyIgnoreRule IgnoreRule {get; set;}

        public Dictionary<string, HashSet<TypeDefinition>> TypesParseFromDescriptors { get; private set; }

		/// <summary>
		/// A type the comparer calls equal to one already stored is not added again.
		/// </summary>
		public void AddUnresolvedType(TypeReference type)
        {
            _unresolvedTypes.Add(type);
        }

        public void AddUnresolvedMethod(MethodReference method)
        {
            _unresolvedMethods.Add(method);
        }

        /// <summary>
        /// Keeps only XML files whose base name equals the short name of a loaded assembly,
        /// compared with case. Example: with an assembly named Foo loaded, Foo.xml is returned and
        /// Bar.xml is not. Returns nothing when no directories are set.
        /// </summary>
        public IEnumerable<NPath> GetLinkXmlFilesFromDescriptorDirectory()
        {
            if (DescriptorDirectories == null || DescriptorDirectories.Length == 0)
            {
                return Enumerable.Empty<NPath>();
            }

            HashSet<string> assemblyNames = new HashSet<string>(GetAssemblies().Select(asm => asm.Name.Name));
            return DescriptorDirectories
                .SelectMany(d => d.Files("*.xml"))
                .Where(f => assemblyNames.Contains(f.FileNameWithoutExtension));
        }

        public override void SafeReadSymbols(AssemblyDefinition assembly)
        {
            // With RuleSet.None, no symbols are read at all.
            if (RuleSet == RuleSet.None)
                return;

            base.SafeReadSymbols(assembly);
        }

        public override ICollection<AssemblyDefinition> ResolveReferences(AssemblyDefinition assembly)
        {
            // Takes the reference list from the dependency component rather than the module, then
            // resolves each name through the context, so the result holds the context's own
            // definitions.
            return Enumerable.ToList(Enumerable.Select(AssemblyDependencies.GetReferencedAssembliesFor(assembly), delegate (AssemblyDefinition reference)
            {
                return Resolve(reference.Name);
            }));
        }

        /// <summary>
        /// Each call picks a new root directory. A user path has environment variables expanded and
        /// is made absolute. Otherwise the system temp folder is used.
        /// </summary>
        public void SetupSnapshotOutput(string userDefinedOutput)
        {
            NPath basePath;
            if (!string.IsNullOrEmpty(userDefinedOutput))
            {
                basePath = Environment.ExpandEnvironmentVariables(userDefinedOutput).ToNPath().MakeAbsolute();
            }
            else
            {
                basePath = NPath.SystemTemp.Combine("AlreTro//Snapshots");
            }

            basePath.EnsureDirectoryExists();

            // The random name without its dot, added to a local timestamp, keeps runs in the same
            // second from sharing a directory.
            var newRandomFileName = Path.GetRandomFileName().Replace(".", "");

            var timestamp = DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss");

            var snapshotDirName = $"{timestamp}-{newRandomFileName}";

            // The path DeleteContents returns becomes the root that the input, output and
            // testbundle paths build on.
            SnapshotRunRootDirectory = basePath.Combine(snapshotDirName).DeleteContents(DeleteMode.Soft);
        }


        public bool HasAssembly(string name)
        {
            // Checks only assemblies already in the annotation store, by short name, with case.
            return Annotations.GetAssemblies().Any(n => n.Name.Name == name);
        }

        /// <summary>
        /// Copies into a fresh array, so later additions to the store do not change what the caller
        /// holds.
        /// </summary>
        public override AssemblyDefinition[] GetAssemblies()
        {
            var assemblies = Annotations.GetAssemblies();
            var result = new AssemblyDefinition[assemblies.Count];
            assemblies.CopyTo(result, 0);
            return result;
        }

        /// <summary>
        /// Resolves each root path in order, so index i of the result matches RootAssemblies[i].
        /// </summary>
        public AssemblyDefinition[] GetRootAssemblies()
        {
            if (RootAssemblies is not null)
            {
                var rootAssemblyDefinitions = new AssemblyDefinition[RootAssemblies.Length];

                for (var i = 0; i < RootAssemblies.Length; i++)
                {
                    var assemblyPath = RootAssemblies[i];
                    var definition = ResolvePath(assemblyPath);
                    rootAssemblyDefinitions[i] = definition;
                }

                return rootAssemblyDefinitions;
            }

            return Array.Empty<AssemblyDefinition>();
        }

        public NPath[] RootAssemblies { get; set; }

        /// <summary>
        /// An absolute path is resolved by its full path string. A relative path of one segment,
        /// such as Foo.dll, is resolved by the name Foo with no version. Any deeper relative path
        /// throws.
        /// </summary>
        public AssemblyDefinition ResolvePath(NPath assemblyPath)
        {
            if (!assemblyPath.IsRelative)
            {
                return this.Resolve(assemblyPath.ToString());
            }

            if (assemblyPath.Depth == 1)
            {
                return this.Resolve(new AssemblyNameReference(assemblyPath.FileNameWithoutExtension, null));
            }
            throw new NotImplementedException(
                $"Resolving a relative path has not been implemented : {assemblyPath}");
        }

        public AssemblyDefinition Load(string name)
        {
            // Reads with the shared parameters and caches the result before the first-time check.
            var assembly = AssemblyDefinition.ReadAssembly(name, ReaderParameters);
            _unityResolver.CacheAssembly(assembly);
            // Symbols and the default action are applied only on first sight, so loading the same
            // assembly again skips both.
            if (SeenFirstTime(assembly))
            {
                SafeReadSymbols(assembly);
                SetDefaultAction(assembly);
            }
            return assembly;
        }

        public void LogMessage()
        {
            // Logs an empty message, giving a blank line.
            base.LogMessage(string.Empty);
        }

        /// <summary>
        /// Reads straight from the file without the resolver cache. A missing file gives null. Any
        /// read failure is rethrown as an AssemblyResolutionException named after the file, with
        /// version 0.0 and the first error kept as the inner exception.
        /// </summary>
        public AssemblyDefinition ResolveFilePathNoCache(NPath path)
        {
            if (path.FileExists())
            {
                try
                {
                    return Resolver.ResolveFromPathNoCache(path, ReaderParameters);
                }
                catch (Exception ex)
                {
                    throw new AssemblyResolutionException(new AssemblyNameReference(path.FileNameWithoutExtension, new Version()), ex);
                }
            }

            return null;
        }

        /// <summary>
        /// Explicit implementation, so interface callers get the base context's scope resolution.
        /// </summary>
        AssemblyDefinition Unity.Cecil.Awesome.IAssemblyLoader.Resolve(IMetadataScope scope)
        {
            return base.Resolve(scope);
        }
    }
}
