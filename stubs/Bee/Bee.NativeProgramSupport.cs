// Stand-in for the Bee build system's native programs (Bee.NativeProgramSupport), not rebuilt. Setting a program
// up for a configuration evaluates for that configuration what the build code registered (sources, defines,
// include directories, libraries, compiler and linker settings, in the order they were added) and records one
// compile action per source (or per lump, in a configuration that lumps) and one link action. No compiler or
// linker is run.
using System;
using System.Collections.Generic;
using System.Linq;
using Bee.Core;
using NiceIO;

namespace Bee.NativeProgramSupport
{
    public enum CodeGen
    {
        Debug,
        Release,
        ReleasePlus
    }

    public class NativeProgramConfiguration
    {
        public NativeProgramConfiguration(CodeGen codeGen, ToolChain toolChain, bool lump)
        {
            CodeGen = codeGen;
            ToolChain = toolChain;
            Lump = lump;
        }

        internal bool Lump { get; }

        public CodeGen CodeGen { get; private set; }

        public CodeGen Config => CodeGen;

        public ToolChain ToolChain { get; }

        public Platform Platform => ToolChain.Platform;

        public string Identifier => $"{ToolChain.LegacyPlatformIdentifier}_{CodeGen}".ToLowerInvariant();

        // the same configuration (of the same kind) with another code generation
        public NativeProgramConfiguration WithCodeGen(CodeGen codeGen)
        {
            var configuration = (NativeProgramConfiguration)MemberwiseClone();
            configuration.CodeGen = codeGen;
            return configuration;
        }
    }

    public abstract class ArtifactLocationPolicy
    {
        public static Func<NativeProgram, NativeProgramConfiguration, ArtifactLocationPolicy> Factory { get; set; }

        public abstract NPath Root { get; }

        public abstract NPath ForGeneratedLumpCppFilePath(NPath directoryContainingLumpedFiles, string extension, int bucketIdentifier);

        internal NPath ForObjectFile(NPath sourceFile, string objectExtension) => ForObjectFileImpl(sourceFile, objectExtension);

        protected abstract NPath ForObjectFileImpl(NPath sourceFile, string objectExtension);
    }

    public enum NativeProgramLibraryBuildMode
    {
        Static,
        Dynamic,
        DynamicOnly
    }

    public class NativeProgramAsLibrary : ILibrary
    {
        public NativeProgramAsLibrary(NativeProgram program) => Program = program;

        public NativeProgram Program { get; }

        public NativeProgramLibraryBuildMode BuildMode { get; set; }

        // the configuration the library is built in, from the one of the program that links it
        public Func<NativeProgramConfiguration, NativeProgramConfiguration> ConfigurationCustomizationCallback { get; set; }
    }

    public class NativeProgram
    {
        static readonly string[] CompilableExtensions = { "c", "cpp", "cc", "m", "mm" };

        readonly Dictionary<(NativeProgramConfiguration, NativeProgramFormat, NPath), BuiltNativeProgram> _setUp = new Dictionary<(NativeProgramConfiguration, NativeProgramFormat, NPath), BuiltNativeProgram>();

        public NativeProgram(string name) => Name = name;

        public string Name { get; }

        public CollectionWithConditions<NPath, NativeProgramConfiguration> Sources { get; } = new CollectionWithConditions<NPath, NativeProgramConfiguration>();
        public CollectionWithConditions<NPath, NativeProgramConfiguration> NonLumpableFiles { get; } = new CollectionWithConditions<NPath, NativeProgramConfiguration>();
        public CollectionWithConditions<NPath, NativeProgramConfiguration> IncludeDirectories { get; } = new CollectionWithConditions<NPath, NativeProgramConfiguration>();
        public CollectionWithConditions<NPath, NativeProgramConfiguration> PublicIncludeDirectories { get; } = new CollectionWithConditions<NPath, NativeProgramConfiguration>();
        public CollectionWithConditions<string, NativeProgramConfiguration> Defines { get; } = new CollectionWithConditions<string, NativeProgramConfiguration>();
        public CollectionWithConditions<string, NativeProgramConfiguration> PublicDefines { get; } = new CollectionWithConditions<string, NativeProgramConfiguration>();
        public CollectionWithConditions<ILibrary, NativeProgramConfiguration> Libraries { get; } = new CollectionWithConditions<ILibrary, NativeProgramConfiguration>();
        public CollectionWithConditions<ILibrary, NativeProgramConfiguration> PublicLibraries { get; } = new CollectionWithConditions<ILibrary, NativeProgramConfiguration>();
        public ValueWithConditions<bool, NativeProgramConfiguration> Exceptions { get; } = new ValueWithConditions<bool, NativeProgramConfiguration>();
        public ValueWithConditions<bool, NativeProgramConfiguration> RTTI { get; } = new ValueWithConditions<bool, NativeProgramConfiguration>();
        public ValueWithConditions<bool, NativeProgramConfiguration> SupportLeafInputCaching { get; } = new ValueWithConditions<bool, NativeProgramConfiguration>();
        public ValueWithConditions<string, NativeProgramConfiguration> OutputName { get; } = new ValueWithConditions<string, NativeProgramConfiguration>();
        public PerFilePchs PerFilePchs { get; } = new PerFilePchs();

        // compiler and linker settings customizations of all kinds, in the order they were added
        internal List<(Type SettingsType, Func<NativeProgramConfiguration, bool> Condition, Func<NativeProgramConfiguration, object, object> Customize)> Customizations { get; } =
            new List<(Type, Func<NativeProgramConfiguration, bool>, Func<NativeProgramConfiguration, object, object>)>();

        public SettingsCustomizations<CLikeCompilerSettings> CompilerSettings() => new SettingsCustomizations<CLikeCompilerSettings>(this);

        public SettingsCustomizations<DynamicLinker> DynamicLinkerSettings() => new SettingsCustomizations<DynamicLinker>(this);

        public SettingsCustomizations<StaticLinker> StaticLinkerSettings() => new SettingsCustomizations<StaticLinker>(this);

        public BuiltNativeProgram SetupSpecificConfiguration(NativeProgramConfiguration config, NativeProgramFormat format, NPath targetDirectory)
        {
            if (_setUp.TryGetValue((config, format, targetDirectory), out var built))
                return built;

            var toolChain = config.ToolChain;
            var libraryDependencies = Libraries.For(config).Concat(PublicLibraries.For(config)).ToArray();
            var libraries = libraryDependencies.Select(l => LibraryFor(l, config)).ToArray();
            var exportingPrograms = libraryDependencies.OfType<NativeProgramAsLibrary>().SelectMany(l => l.Program.WithPublicDependencies(config)).Prepend(this).Distinct().ToArray();

            var compiler = toolChain.CppCompilerSettings with
            {
                Defines = Defines.For(config).Concat(exportingPrograms.SelectMany(p => p.PublicDefines.For(config))).Distinct().ToArray(),
                IncludeDirectories = IncludeDirectories.For(config).Concat(exportingPrograms.SelectMany(p => p.PublicIncludeDirectories.For(config))).Distinct().ToArray(),
                Exceptions = Exceptions.For(config),
                Rtti = RTTI.For(config)
            };

            var policy = ArtifactLocationPolicy.Factory(this, config);
            var sources = Sources.For(config)
                .SelectMany(s => s.DirectoryExists() ? s.Files(CompilableExtensions, recurse: true) : new[] { s })
                .Where(s => s.HasExtension(CompilableExtensions))
                .Distinct()
                .ToArray();
            // in a configuration that lumps, the sources not under a non-lumpable file or folder compile in one lump a folder and extension
            var nonLumpable = NonLumpableFiles.For(config).ToArray();
            var lumped = sources.Where(s => config.Lump && !nonLumpable.Any(n => s == n || s.ToString().StartsWith(n + "/"))).ToArray();
            var compiles = sources.Except(lumped).Select(s => (Source: s, Inputs: new[] { s }))
                .Concat(lumped.GroupBy(s => s.Parent).SelectMany(folder => folder.GroupBy(s => s.Extension).Select((group, bucket) =>
                {
                    var lump = Backend.Current.ArtifactsPath.Combine(policy.ForGeneratedLumpCppFilePath(folder.Key, group.Key, bucket));
                    Backend.Current.AddWriteTextAction(lump, string.Concat(group.Select(s => $"#include {s.MakeAbsolute().InQuotes()}\n")));
                    return (Source: lump, Inputs: group.Prepend(lump).ToArray());
                })));
            var objects = compiles.Select(compile =>
            {
                var source = compile.Source;
                var objectFile = Backend.Current.ArtifactsPath.Combine(policy.ForObjectFile(source, toolChain.ObjectFileExtension));
                var customized = Customized(compiler with { Source = source }, config);
                Backend.Current.AddAction($"C_{toolChain.ActionName}", new[] { objectFile }, compile.Inputs, toolChain.Sdk.CppCompilerPath.InQuotes(), customized.CommandLineFor(source, objectFile).Concat(customized.PchFlagsFor(PerFilePchs.PchFor(config, source))).ToArray());
                return objectFile;
            }).ToArray();

            // a static library is not linked against its libraries: whoever links it links them too
            var linker = Customized(format.Linker, config);
            var linkLibraries = libraries.SelectMany(l => l.StaticLinkDependencies.Prepend(l)).Distinct().ToArray();
            var linked = linker is StaticLinker ? Array.Empty<PrecompiledLibrary>() : linkLibraries;
            var path = (targetDirectory ?? Backend.Current.ArtifactsPath.Combine(policy.Root)).Combine(format.FileNameFor(OutputName.For(config) ?? Name));
            Backend.Current.AddAction(
                $"{linker.ActionName}_{toolChain.ActionName}",
                new[] { path },
                objects.Concat(linked.Where(l => l is not SystemLibrary).Select(l => l.Path)).ToArray(),
                linker.Executable.InQuotes(),
                linker.CommandLineFor(format, path, objects, linked).ToArray());

            var deployables = new FreezableList<PrecompiledLibrary>();
            deployables.Add(libraries.SelectMany(l => l is DynamicLibrary ? new[] { l } : l.LibraryDependencies.Deployables.ToArray()).Distinct());
            return _setUp[(config, format, targetDirectory)] = format.BuiltProgramFor(path) with
            {
                LibraryDependencies = new LibraryDependencies { Deployables = deployables },
                StaticLinkDependencies = linker is StaticLinker ? linkLibraries : Array.Empty<PrecompiledLibrary>()
            };
        }

        IEnumerable<NativeProgram> WithPublicDependencies(NativeProgramConfiguration config) =>
            PublicLibraries.For(config).OfType<NativeProgramAsLibrary>().SelectMany(l => l.Program.WithPublicDependencies(config)).Prepend(this);

        static PrecompiledLibrary LibraryFor(ILibrary library, NativeProgramConfiguration config)
        {
            switch (library)
            {
                case NativeProgramAsLibrary programAsLibrary:
                    // built as a static library where the toolchain makes no dynamic ones
                    var format = programAsLibrary.BuildMode == NativeProgramLibraryBuildMode.Static || config.ToolChain.DynamicLibraryFormat == null ? config.ToolChain.StaticLibraryFormat : config.ToolChain.DynamicLibraryFormat;
                    var libraryConfig = programAsLibrary.ConfigurationCustomizationCallback?.Invoke(config) ?? config;
                    return (PrecompiledLibrary)programAsLibrary.Program.SetupSpecificConfiguration(libraryConfig, format, null);
                case NPath path:
                    return new StaticLibrary(path);
                default:
                    return (PrecompiledLibrary)library;
            }
        }

        T Customized<T>(T settings, NativeProgramConfiguration config) => new SettingsCustomizations<T>(Customizations).For(settings, config);
    }

    public class SettingsCustomizations<TSettings>
    {
        readonly List<(Type SettingsType, Func<NativeProgramConfiguration, bool> Condition, Func<NativeProgramConfiguration, object, object> Customize)> _customizations;

        internal SettingsCustomizations(NativeProgram program) : this(program.Customizations)
        {
        }

        internal SettingsCustomizations() => _customizations = new();

        internal SettingsCustomizations(List<(Type, Func<NativeProgramConfiguration, bool>, Func<NativeProgramConfiguration, object, object>)> customizations) => _customizations = customizations;

        public SettingsCustomizations<TSettings> Customize => this;

        public void Add(Func<TSettings, TSettings> customizer) => Add(_ => true, (_, settings) => customizer(settings));

        public void Add(Func<NativeProgramConfiguration, bool> condition, Func<NativeProgramConfiguration, TSettings, TSettings> customizer) =>
            _customizations.Add((typeof(TSettings), condition, (config, settings) => customizer(config, (TSettings)settings)));

        // the settings after every customization of their kind whose condition holds, in the order they were added
        internal TSettings For(TSettings settings, NativeProgramConfiguration config) =>
            (TSettings)_customizations
                .Where(c => c.SettingsType.IsInstanceOfType(settings) && c.Condition(config))
                .Aggregate((object)settings, (current, c) => c.Customize(config, current));
    }

    // precompiled headers, each for the sources it is given: a source compiles with the last one whose conditions hold
    public class PerFilePchs
    {
        readonly List<(Func<NativeProgramConfiguration, bool> Condition, NPath Pch, NPath[] Sources)> _entries = new List<(Func<NativeProgramConfiguration, bool>, NPath, NPath[])>();

        public void Add<TConfig>(Func<TConfig, bool> condition1, Func<TConfig, bool> condition2, NPath pch, params NPath[] sources) where TConfig : NativeProgramConfiguration =>
            _entries.Add((c => c is TConfig config && condition1(config) && condition2(config), pch, sources));

        internal NPath PchFor(NativeProgramConfiguration config, NPath source) => _entries.LastOrDefault(e => e.Sources.Contains(source) && e.Condition(config)).Pch;
    }

    public class FreezableList<T> : IEnumerable<T>
    {
        readonly List<T> _items = new List<T>();

        public void Add(IEnumerable<T> items) => _items.AddRange(items);

        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
