/*
 * Builds the Bee build graph for IL2CPP: the constructor creates a shared set of native programs
 * (Boehm GC, zlib, xxHash, the Mono debugger pieces, and a big and a tiny IL2CPP runtime library)
 * and attaches per-configuration defines and settings to them. The Setup methods then register
 * backend actions that run the IL2CPP converter, the converter plus compiler, or the AlreTro
 * linker, taking input files and targets from attributes on the request objects.
 * NativeProgramsForConversionResults wraps generated C++ in a NativeProgram that links whichever
 * runtime the configuration selects, and ConfigureAppPackage and DeployMetadataFor place the
 * metadata files. PlatformBuildLogic hooks are consulted at every stage, and everything after the
 * constructor relies on ReusableNativePrograms having been filled in by it.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Unity.IL2CPP.Api;
using NiceIO;
using Bee.Core;
using Bee.Tools;
using Bee.NativeProgramSupport;
using AlreTro.Api;
using Unity.Api.Attributes;

namespace Unity.IL2CPP.Bee.BuildLogic
{
    /// <summary>
    /// One instance builds the reusable runtime programs once, in its constructor, and can then
    /// register actions for any number of conversion, compilation and link requests.
    /// </summary>
    public sealed class BuildLogic
    {
        /// <summary>
        /// Decides whether BASELIB_USE_DYNAMICLIBRARY is defined; it is true only for the three
        /// Windows-family platform types tested here. The big, tiny and generated-code programs all
        /// call it, so their baselib defines agree for a given platform.
        /// </summary>
        public static bool ShouldBuildBaselibAsADynamicLibrary(Platform platform)
        {
            return (platform is WindowsPlatform) || (platform is UniversalWindowsPlatform) || (platform is WindowsGamesPlatform);
        }

        /// <summary>
        /// Root directory for the distribution; the library directory properties below are formed
        /// by appending EnvironmentData's relative names to it.
        /// </summary>
        private NPath Il2CppDistributionDirectory => EnvironmentData.Il2CppDistributionDirectory;
        private EnvironmentData EnvironmentData { get; }
        /// <summary>
        /// Platform hooks given to the constructor. Lookups that use SingleOrDefault with a
        /// non-null filter expect at most one hook to answer for a configuration; two non-null
        /// answers make SingleOrDefault throw.
        /// </summary>
        private PlatformBuildLogic[] PlatformBuildLogics { get; }

        /// <summary>
        /// Filled in stages during the constructor: programs without dependencies first, then the
        /// ones that link them.
        /// </summary>
        private ReusableNativePrograms ReusableNativePrograms { get; }

        NPath DirectoryHoldingAlreTro { get { return EnvironmentData.DirectoryHoldingAlreTro; } }
        NPath DirectoryHoldingIL2CPP => EnvironmentData.DirectoryHoldingIL2CPP;

        /// <summary>
        /// String interpolation joins the parts with a slash, so a distribution directory /dist and
        /// a relative name lib give /dist/lib.
        /// </summary>
        NPath BigLibIl2CppDirectory => $"{Il2CppDistributionDirectory}/{EnvironmentData.BigLibIl2CppDirectory}";
        NPath TinyLibIl2CppDirectory => $"{Il2CppDistributionDirectory}/{EnvironmentData.TinyLibIl2CppDirectory}";
        NPath BdwgcDirectory => $"{Il2CppDistributionDirectory}/{EnvironmentData.BdwgcDirectory}";

        public BuildLogic(EnvironmentData environmentData, params PlatformBuildLogic[] platformBuildLogics)
        {
            EnvironmentData = environmentData;
            PlatformBuildLogics = platformBuildLogics;
            // Supplies the egLib and runtime debugger programs, both rooted at the same
            // distribution directory.
            var monoBuildLogic = new MonoBuildLogic(Il2CppDistributionDirectory);
            // Only programs that need no other reusable program are created here; the debugger and
            // the two runtimes are assigned afterwards because they take these as libraries.
            ReusableNativePrograms = new ReusableNativePrograms()
            {
                BoehmGC = CreateBoehmNativeProgram(),
                ZLib = new NativeProgram("zlib") { Sources = { Il2CppDistributionDirectory.Combine("external/zlib") }, NonLumpableFiles = {Il2CppDistributionDirectory.Combine("external/zlib") } },
                XXHash = new NativeProgram("xxhash") { Sources = { Il2CppDistributionDirectory.Combine("external/xxHash") }, PublicIncludeDirectories = { Il2CppDistributionDirectory.Combine("external/xxHash") } },
                MonoEgLibRuntimeDebugger = monoBuildLogic.CreateEgLibProgram()
            };
            // Default GC library, built dynamically; a single instance is created here and reused
            // for every configuration that no platform hook overrides.
            var boehmGcNativeProgramLibrary = new NativeProgramAsLibrary(ReusableNativePrograms.BoehmGC) { BuildMode = NativeProgramLibraryBuildMode.Dynamic };
            // Resolves the GC library per configuration: the only non-null answer from a platform
            // hook wins, no answer falls back to the default, and more than one non-null answer
            // throws from SingleOrDefault. It is passed as a delegate so the choice is made per
            // configuration and not once.
            ILibrary BoehmGCLibraryFor(CompilationRequestConfiguration config)
            {
                var library = PlatformBuildLogics.Select(pbl => pbl.BoehmGCLibraryFor(config)).SingleOrDefault(l => l != null);
                if (library == null)
                {
                    library = boehmGcNativeProgramLibrary;
                }

                return library;
            }

            // Assigned only after MonoEgLibRuntimeDebugger exists, because the debugger links
            // egLib as a dynamic library.
            ReusableNativePrograms.MonoRuntimeDebugger = monoBuildLogic.CreateRuntimeDebuggerProgram(BoehmGCLibraryFor, new NativeProgramAsLibrary(ReusableNativePrograms.MonoEgLibRuntimeDebugger){ BuildMode = NativeProgramLibraryBuildMode.Dynamic});

            // The tiny runtime links only the GC and xxHash; neither zlib nor the debugger is
            // passed to it.
            ReusableNativePrograms.TinyLibIL2CPP = CreateTinyIl2CppNativeProgram(BoehmGCLibraryFor, new NativeProgramAsLibrary(ReusableNativePrograms.XXHash){ BuildMode = NativeProgramLibraryBuildMode.Dynamic});
            // Must come after MonoRuntimeDebugger is assigned, since it is wrapped here as one of
            // the big runtime's libraries.
            ReusableNativePrograms.BigLibIL2CPP  = CreateBigIl2CppNativeProgram (BoehmGCLibraryFor, new NativeProgramAsLibrary(ReusableNativePrograms.XXHash){ BuildMode = NativeProgramLibraryBuildMode.Dynamic}, new NativeProgramAsLibrary(ReusableNativePrograms.ZLib){ BuildMode = NativeProgramLibraryBuildMode.Dynamic}, new NativeProgramAsLibrary(ReusableNativePrograms.MonoRuntimeDebugger){ BuildMode = NativeProgramLibraryBuildMode.Dynamic});

            // These defines go into PublicDefines, so they also reach programs that link these
            // three. ZLib, XXHash and the debugger programs are not in this list and do not
            // receive them.
            foreach(var nativeProgram in new[] {ReusableNativePrograms.BoehmGC, ReusableNativePrograms.BigLibIL2CPP, ReusableNativePrograms.TinyLibIL2CPP})
            {
                nativeProgram.PublicDefines.Add(
                    compilationRequest => compilationRequest.SettingsForConversionAndCompilation.WriteBarrierValidation ,
                    "IL2CPP_ENABLE_STRICT_WRITE_BARRIERS=1",
                    "IL2CPP_ENABLE_WRITE_BARRIER_VALIDATION=1"

                );

                // With a time slice of 0 and validation off, none of the three barrier defines is
                // added. With a slice of 5, IL2CPP_ENABLE_WRITE_BARRIERS=1 and
                // IL2CPP_INCREMENTAL_TIME_SLICE=5 are added. Turning validation on adds the two
                // validation defines and also enables write barriers.
                nativeProgram.PublicDefines.Add(
                    npc => npc.CompilationSettings.IncrementalGCTimeSlice != 0 || npc.SettingsForConversionAndCompilation.WriteBarrierValidation,
                    "IL2CPP_ENABLE_WRITE_BARRIERS=1");

                nativeProgram.PublicDefines.Add(
                    config => config.CompilationSettings.IncrementalGCTimeSlice != 0,
                    compilationRequest => new[] { $"IL2CPP_INCREMENTAL_TIME_SLICE={compilationRequest.CompilationSettings.IncrementalGCTimeSlice}" }
                );
                // Adds the GC headers as a private include for all three programs. BoehmGC also
                // exports them publicly in CreateBoehmNativeProgram.
                nativeProgram.IncludeDirectories.Add($"{BdwgcDirectory}/include");
            }

            // Runs after every reusable program has been assigned, so each program in All receives
            // the common optimisation, flag and linker settings.
            foreach(var nativeProgram in ReusableNativePrograms.All)
                ApplySettingsValidForAllPrograms(nativeProgram);

            // Platform hooks run last, so their changes are added after the common settings.
            // SetupBaseLib is optional; when a hook sets it, it is called once for each runtime
            // program.
            foreach (var platformBuildLogic in PlatformBuildLogics)
            {
                platformBuildLogic.ConfigureReusableNativePrograms(ReusableNativePrograms);
                platformBuildLogic.SetupBaseLib?.Invoke(ReusableNativePrograms.BigLibIL2CPP);
                platformBuildLogic.SetupBaseLib?.Invoke(ReusableNativePrograms.TinyLibIL2CPP);
            }
        }

        /// <summary>
        /// Static, so the cache is shared by every BuildLogic instance in the process and keyed
        /// only by configuration.
        /// </summary>
        static readonly Dictionary<CompilationRequestConfiguration, NPath> PlatformDistributionDirectories = new Dictionary<CompilationRequestConfiguration, NPath>();
        /// <summary>
        /// A lookup that finds no platform directory stores null. Because TryGetValue then succeeds
        /// with that null, later calls for the same configuration return null without asking the
        /// hooks again.
        /// </summary>
        NPath PlatformDistributionDirectoryFor(CompilationRequestConfiguration config)
        {
            if (PlatformDistributionDirectories.TryGetValue(config, out var distDir))
            {
                return distDir;
            }
            // The assignment expression evaluates to the stored value, so storing the answer and
            // returning it happen in one step.
            return PlatformDistributionDirectories[config] = PlatformBuildLogics.Select(pbl => pbl.PlatformDistributionDirectoryFor(config)).SingleOrDefault(l => l != null);
        }

        /// <summary>
        /// Condition that gates the platform's libil2cpp sources and include directory in the big
        /// runtime.
        /// </summary>
        private bool IfPlatformHasDistributionDirectory(CompilationRequestConfiguration config) => PlatformDistributionDirectoryFor(config) != null;

        /// <summary>
        /// Adds the optimisation level, the user compiler flags and the dynamic linker flags to a
        /// program. It then lets each platform hook add its own settings and attaches warning
        /// policies only to configurations that the hook's ForMyPlatform accepts.
        /// </summary>
        void ApplySettingsValidForAllPrograms(NativeProgram program)
        {
            program.CompilerSettings().Add((config, compiler) => compiler.WithOptimizationLevel(OptimizationLevelFor(config.CompilationSettings)));
            // An empty CompilerFlags list leaves the compiler settings unchanged; otherwise the
            // flags are joined with spaces into one custom-flags string.
            program.CompilerSettings().Add((config, compiler) => config.CompilationSettings.CompilerFlags.Any() ? compiler.WithCustomFlags(config.CompilationSettings.CompilerFlags.AggregateWithSpace()) : compiler);
            program.DynamicLinkerSettings().Add((config, linker) => linker.WithCustomFlags_workaround(LinkerFlagsFor(config)));

            foreach (var platformBuildLogic in PlatformBuildLogics)
            {
                platformBuildLogic.ApplySettingsValidForAllPrograms(program);
                program.CompilerSettings().Add(platformBuildLogic.ForMyPlatform,
                    (config, compiler) => compiler.WithWarningPolicies(platformBuildLogic.WarningPoliciesFor(config)));
            }
        }

        NativeProgram CreateBoehmNativeProgram()
        {
            var program = new NativeProgram("bdwgc");

            // Exceptions follow the runtime choice: on only when the configuration selects the big
            // runtime. RTTI is on only when the toolchain also needs RTTI for exceptions.
            program.Exceptions.Add(IfBigLibIl2Cpp);
            program.RTTI.Add(npc => IfBigLibIl2Cpp(npc) && npc.ToolChain.EnablingExceptionsRequiresRTTI);

            program.Sources.Add(BdwgcDirectory.Combine("extra/gc.c"));
            program.Sources.Add(BdwgcDirectory.Combine("extra/krait_signal_handler.c"));

            // Both GC sources are kept out of lumping, so neither is merged with other sources
            // into a combined unit.
            program.NonLumpableFiles.Add(BdwgcDirectory.Combine("extra/gc.c"));
            program.NonLumpableFiles.Add(BdwgcDirectory.Combine("extra/krait_signal_handler.c"));

            // libatomic_ops headers are private to the GC build, while the GC's own include
            // directory is exported below.
            program.IncludeDirectories.Add($"{BdwgcDirectory}/libatomic_ops/src");
            program.PublicIncludeDirectories.Add($"{BdwgcDirectory}/include");

            program.Defines.Add(
                "HAVE_BOEHM_GC",
                "DEFAULT_GC_NAME=\"BDWGC\"",
                "ALL_INTERIOR_POINTERS=1",
                "GC_GCJ_SUPPORT=1",
                "JAVA_FINALIZATION=1",
                "NO_EXECUTE_PERMISSION=1",
                "GC_NO_THREADS_DISCOVERY=1",
                "IGNORE_DYNAMIC_LOADING=1",
                "GC_DONT_REGISTER_MAIN_STATIC_DATA=1",
                "GC_VERSION_MAJOR=7",
                "GC_VERSION_MINOR=7",
                "GC_VERSION_MICRO=0",
                "GC_THREADS=1",
                "USE_MMAP=1",
                "USE_MUNMAP=1"
                );

            // Only the tiny-runtime configurations get these two extra GC defines.
            program.Defines.Add(IfTinyLibIl2Cpp, "DONT_USE_ATEXIT=1", "NO_GETENV=1");
            program.Defines.Add(IfDevelopmentMode, "IL2CPP_DEVELOPMENT=1");
            // Public, so every program that links the GC compiles its headers with the same
            // setting.
            program.PublicDefines.Add("GC_NOT_DLL");

            // Warnings become errors only when the compilation settings request it.
            program.CompilerSettings().Add(
                s => s.CompilationSettings.TreatWarningsAsErrors,
                c => c.WithWarningsAsErrors(true)
            );
            return program;
        }

        /// <summary>
        /// Acts only when a profiler report is requested. A null output path, or one without the
        /// traceevents extension, is replaced by an artifacts-directory path derived from the
        /// generated C++ directory; any other existing value is kept.
        /// </summary>
        static void SetupProfilerOutputFileForInnerIl2CppInvocation(Il2CppCommandLineArguments il2cppArgs)
        {
            if (il2cppArgs.SettingsForConversionAndCompilation.ProfilerReport)
            {
                if (il2cppArgs.SettingsForConversionAndCompilation.ProfilerOutputFile == null
                    || !il2cppArgs.SettingsForConversionAndCompilation.ProfilerOutputFile.ToNPath().HasExtension(("traceevents")))
                    il2cppArgs.SettingsForConversionAndCompilation.ProfilerOutputFile = ProfilerOutputFileFor(il2cppArgs.ConversionRequest.Generatedcppdir, "il2cpp_conv");
            }
        }

        /// <summary>
        /// Fills in default Data and Symbols folders under the generated C++ directory by mutating
        /// the objects passed in, so callers see those defaults. It then registers a convert-only
        /// IL2CPP_CodeGen action and returns the result built by ConversionResultReadFromDisk for
        /// the same request and settings.
        /// </summary>
        public ConversionResult SetupConversion(ConversionRequest conversionRequest, SettingsForConversionAndCompilation settingsForConversionAndCompilation, string[] additionalArgs = null)
        {
            if (string.IsNullOrEmpty(settingsForConversionAndCompilation.DataFolder))
                settingsForConversionAndCompilation.DataFolder = $"{conversionRequest.Generatedcppdir}/Data";

            if (string.IsNullOrEmpty(conversionRequest.SymbolsFolder))
                conversionRequest.SymbolsFolder = $"{conversionRequest.Generatedcppdir}/Symbols";

            var commandLineArguments =
                new Il2CppCommandLineArguments()
                {
                    ConversionRequest = conversionRequest,
                    CompileCpp = false,
                    ConvertToCpp = true,
                    SettingsForConversionAndCompilation = settingsForConversionAndCompilation,
                };

            // Must run before ToCommandLine, so the corrected profiler path ends up both in the
            // arguments and in the action's profiler output parameter.
            SetupProfilerOutputFileForInnerIl2CppInvocation(commandLineArguments);

            // Caller-supplied arguments come after the generated ones and after any
            // IL2CPP_ADDITIONAL_ARGS value.
            var arguments = ToCommandLine(commandLineArguments).Concat(additionalArgs ?? Array.Empty<string>());
            // Passes a null compilation request because this action only converts and compiles
            // nothing.
            var inputs = InputFilesFrom(commandLineArguments.ConversionRequest, commandLineArguments.SettingsForConversionAndCompilation, null);
            // Outputs declared through attributes on the request and settings become the action's
            // target files and directories.
            var (targetFiles, targetDirectories) = ObjectsAsAPI.ExtractTargetsFromAttributesIn(new object[] {commandLineArguments.ConversionRequest, commandLineArguments.SettingsForConversionAndCompilation});

            // Positional arguments follow AddAction's parameter order; the profiler output file is
            // passed only when a profiler report was requested.
            Backend.Current.AddAction(
                "IL2CPP_CodeGen",
                targetFiles,
                inputs.ToArray(),
                EnvironmentData.Il2CppInvocationString,
                arguments.ToArray(),
                true,
                null,
                null,
                true,
                false,
                false,
                null,
                null,
                targetDirectories,
                null,
                null,
                null,
                CachingMode.Default,
                null,
                settingsForConversionAndCompilation.ProfilerReport ? settingsForConversionAndCompilation.ProfilerOutputFile : null,
                " ");


            return ConversionResult.ConversionResultReadFromDisk(conversionRequest, settingsForConversionAndCompilation);
        }

        /// <summary>
        /// Hashing the directory keeps the file name stable for a given directory and usually
        /// distinct across directories. For example, prefix il2cpp_conv gives
        /// ArtifactsPath/il2cpp_conv_&lt;hash&gt;.traceevents, which is then made absolute.
        /// </summary>
        static string ProfilerOutputFileFor(string directory, string prefix)
        {
            var outputDirHash = new global::Bee.Tools.KnuthHash();
            outputDirHash.Add(directory);
            return $"{Backend.Current.ArtifactsPath}/{prefix}_{outputDirHash.GetStringValue(4)}.traceevents".ToNPath()
                .MakeAbsolute().ToString();
        }

        /// <summary>
        /// Only builds the compile-only argument list. It registers no action and does not default
        /// the profiler path.
        /// </summary>
        public string[] IL2CPPCompileCppCommandLineFor(CompilationRequest compilationRequest, SettingsForConversionAndCompilation sharedSettings)
        {
            var commandLineArguments =
                new Il2CppCommandLineArguments()
                {
                    ConvertToCpp = false,
                    CompileCpp = true,
                    CompilationRequest = compilationRequest,
                    SettingsForConversionAndCompilation = sharedSettings
                };

            return ToCommandLine(commandLineArguments).ToArray();
        }

        /// <summary>
        /// Registers one action that both converts and compiles. The Data folder defaults to a
        /// metadata folder here rather than the Data folder used by SetupConversion, and the
        /// Symbols folder is not defaulted.
        /// </summary>
        public NPath SetupConversionAndOldCompilation(ConversionRequest conversionRequest, CompilationRequest compilationRequest, SettingsForConversionAndCompilation settingsForConversionAndCompilation)
        {
            if (string.IsNullOrEmpty(settingsForConversionAndCompilation.DataFolder))
                settingsForConversionAndCompilation.DataFolder = $"{conversionRequest.Generatedcppdir}/metadata";


            var commandLineArguments =
                new Il2CppCommandLineArguments()
                {
                    ConversionRequest = conversionRequest,
                    CompilationRequest = compilationRequest,
                    CompileCpp = true,
                    ConvertToCpp = true,
                    SettingsForConversionAndCompilation = settingsForConversionAndCompilation
                };

            SetupProfilerOutputFileForInnerIl2CppInvocation(commandLineArguments);

            var argumentsToIl2Cpp = ToCommandLine(commandLineArguments);
            var inputFiles = InputFilesFrom(commandLineArguments.ConversionRequest, commandLineArguments.SettingsForConversionAndCompilation, commandLineArguments.CompilationRequest);

            // Files named inside compiler flags, linker flags or the linker flags file become
            // action inputs, so changing them reruns the action. The flags file is read while the
            // graph is built, so ReadAllText throws if that file is missing.
            if (compilationRequest.Settings.CompilerFlags.Any())
                inputFiles = inputFiles.Append(GetInputFilesFromFlags(compilationRequest.Settings.CompilerFlags.AggregateWithSpace()));
            if (compilationRequest.Settings.LinkerFlags.Any())
                inputFiles = inputFiles.Append(GetInputFilesFromFlags(compilationRequest.Settings.LinkerFlags.AggregateWithSpace()));
            if (!string.IsNullOrEmpty(compilationRequest.Settings.LinkerFlagsFile))
                inputFiles = inputFiles.Append(GetInputFilesFromFlags(compilationRequest.Settings.LinkerFlagsFile.ToNPath().ReadAllText()));


            var (targetFiles, targetDirectories) = ObjectsAsAPI.ExtractTargetsFromAttributesIn(new object[] {conversionRequest, settingsForConversionAndCompilation, compilationRequest});

            // The parent of the compile output path is always added, so the action can create that
            // directory.
            targetDirectories = targetDirectories.Append(compilationRequest.Outputpath.ToNPath().Parent).ToArray();

            Backend.Current.AddAction(
                "IL2CPP_CodeGenAndCompile",
                targetFiles,
                inputFiles.ToArray(),
                EnvironmentData.Il2CppInvocationString,
                argumentsToIl2Cpp.ToArray(),
                true,
                null,
                null,
                true,
                false,
                false,
                null,
                null,
                targetDirectories,
                null,
                null,
                null,
                CachingMode.Default,
                null,
                settingsForConversionAndCompilation.ProfilerReport ? settingsForConversionAndCompilation.ProfilerOutputFile : null,
                " ");

            // Returns the first target file. When there is none, it returns the first directory,
            // and that list holds at least the output path's parent, so First does not throw here.
            return targetFiles.FirstOrDefault() ?? targetDirectories.First();
        }

        /// <summary>
        /// A non-blank ALRETRO_ADDITIONAL_ARGS value is appended as one argument without splitting,
        /// followed by the caller's extra arguments.
        /// </summary>
        IEnumerable<string> LinkerArgsFor(LinkRequest linker, string[] additionalArgsCmdLine = null)
        {
            var linkerAdditionalArgsString = Environment.GetEnvironmentVariable("ALRETRO_ADDITIONAL_ARGS");
            var linkerCmdLine = OptionObjectsGraph.ToCommandLine(linker);

            if (!string.IsNullOrWhiteSpace(linkerAdditionalArgsString))
                linkerCmdLine = linkerCmdLine.Append(linkerAdditionalArgsString);

            return linkerCmdLine.Concat(additionalArgsCmdLine ?? Array.Empty<string>());
        }

        /// <summary>
        /// Collects the input files from the link request's attributes and passes them to the
        /// explicit-input overload.
        /// </summary>
        public FilesBundle SetupLink(LinkRequest linkRequest, string[] additionalArgs = null)
        {
            var inputFiles = ObjectsAsAPI.ExtractInputFilesFromAttributesIn(new object[]
             {
                 linkRequest
             });

            return SetupLinkWithExplicitInputFiles(linkRequest, inputFiles.ToArray(), additionalArgs);
        }

        /// <summary>
        /// Every file in the AlreTro directory is added as an input, so changing the linker itself
        /// reruns the link. Profiler path defaulting works as for conversion, but is keyed on the
        /// output path with the prefix alretro.
        /// </summary>
        public FilesBundle SetupLinkWithExplicitInputFiles(LinkRequest linkRequest, NPath[] inputFiles, string[] additionalArgs = null)
        {
            var argumentsToAlreTro = LinkerArgsFor(linkRequest, additionalArgs);

            var linkInputs = inputFiles.Concat(DirectoryHoldingAlreTro.Files()).ToArray();

            if (linkRequest.ProfilerReport)
            {
                if (linkRequest.ProfilerOutputFile == null
                    || !linkRequest.ProfilerOutputFile.ToNPath().HasExtension(("traceevents")))
                    linkRequest.ProfilerOutputFile = ProfilerOutputFileFor(linkRequest.Out, "alretro");
            }

            var (targetFiles, targetDirectories)  = ObjectsAsAPI.ExtractTargetsFromAttributesIn(new object[] {linkRequest});
            Backend.Current.AddAction(
                "AlreTro",
                targetFiles,
                linkInputs.ToArray(),
                EnvironmentData.LinkerInvocationString,
                argumentsToAlreTro.ToArray(),
                true,
                null,
                null,
                true,
                false,
                false,
                null,
                null,
                targetDirectories,
                null,
                null,
                null,
                CachingMode.Default,
                null,
                linkRequest.ProfilerReport ? linkRequest.ProfilerOutputFile : null,
                " ");

            // Returns the bundle for the link output path using the dll, exe, winmd and pdb
            // extensions.
            return FilesBundle.ReadFromDisk(linkRequest.Out, "dll", "exe", "winmd", "pdb");
        }

        /// <summary>
        /// A lazy iterator: the IL2CPP tool files come first, then the inputs declared through
        /// attributes on the three objects, skipping response files. A null compilation request is
        /// passed through to the attribute extraction unchanged.
        /// </summary>
        IEnumerable<NPath> InputFilesFrom(ConversionRequest conversionRequest, SettingsForConversionAndCompilation settingsForConversionAndCompilation, CompilationRequest compilationRequest)
        {
            foreach (var inputFile in DirectoryHoldingIL2CPP.Files())
                yield return inputFile;

            foreach (var inputFile in ObjectsAsAPI.ExtractInputFilesFromAttributesIn(new object[] {conversionRequest, settingsForConversionAndCompilation, compilationRequest})
                .Where(f => !f.HasExtension(".rsp")))
                yield return inputFile;
        }

        /// <summary>
        /// A non-blank IL2CPP_ADDITIONAL_ARGS value is appended as one final element and is not
        /// split into separate arguments; a blank or missing value leaves the list unchanged.
        /// </summary>
        IEnumerable<string> ToCommandLine(Il2CppCommandLineArguments commandLineArguments)
        {
            var il2CppAdditionalArgsString = Environment.GetEnvironmentVariable("IL2CPP_ADDITIONAL_ARGS");
            var il2cppCommandLine = OptionObjectsGraph.ToCommandLine(commandLineArguments).ToArray();

            if (string.IsNullOrWhiteSpace(il2CppAdditionalArgsString))
                return il2cppCommandLine;

            return il2cppCommandLine.Append(il2CppAdditionalArgsString);
        }

        /// <summary>
        /// The debugger counts as enabled only when EnableDebugger is set and DebuggerOff is not.
        /// </summary>
        static Func<CompilationRequestConfiguration, bool> IfEnableDebugger { get; } = (compilationRequest) =>
        {
            return compilationRequest.SettingsForConversionAndCompilation.EnableDebugger && !compilationRequest.SettingsForConversionAndCompilation.DebuggerOff;
        };

        /// <summary>
        /// Tiny profile is detected by an exact, case-sensitive comparison of Dotnetprofile with
        /// UnityTiny.
        /// </summary>
        static Func<CompilationRequestConfiguration, bool> IfTinyProfile { get; } = npc => npc.SettingsForConversionAndCompilation.Dotnetprofile == "UnityTiny";

        static Func<CompilationRequestConfiguration, bool> IfExternalLibIl2Cpp { get; } = npc => !string.IsNullOrEmpty(npc.SettingsForConversionAndCompilation.ExternalLibIl2Cpp);

        /// <summary>
        /// Each configuration matches exactly one of tiny, big or external. For example, profile
        /// UnityTiny with the debugger off and no external library selects tiny, while enabling the
        /// debugger in the same setup selects big.
        /// </summary>
        public static Func<CompilationRequestConfiguration, bool> IfTinyLibIl2Cpp { get; } = compilationRequest => IfTinyProfile(compilationRequest) && !IfEnableDebugger(compilationRequest) && !IfExternalLibIl2Cpp(compilationRequest);

        public static Func<CompilationRequestConfiguration, bool> IfBigLibIl2Cpp { get; } = compilationRequest => !IfTinyLibIl2Cpp(compilationRequest) && !IfExternalLibIl2Cpp(compilationRequest);

        static Func<CompilationRequestConfiguration, bool> IfNotCompileDebugger { get; } = npc => !IfCompileDebugger(npc);

        /// <summary>
        /// Unlike IfEnableDebugger, this ignores DebuggerOff. With EnableDebugger and DebuggerOff
        /// both set, the debugger library is linked and neither IL2CPP_MONO_DEBUGGER=1 nor
        /// IL2CPP_MONO_DEBUGGER_DISABLED is defined.
        /// </summary>
        static Func<CompilationRequestConfiguration, bool> IfCompileDebugger { get; } = npc => npc.SettingsForConversionAndCompilation.EnableDebugger;

        /// <summary>
        /// Converts the path to native slashes and then doubles each backslash so the value
        /// survives as a C string literal. On Windows, Data/il2cpp becomes Data\\il2cpp.
        /// </summary>
        static string DataDirDefine(CompilationRequestConfiguration compilationRequest)
        {
            return "IL2CPP_DEFAULT_DATA_DIR_PATH=" + new NPath(compilationRequest.CompilationSettings.RelativeDataPath).ToString(SlashMode.Native).Replace("\\", "\\\\");
        }

        /// <summary>
        /// Extension filters passed to Files when collecting C/C++ and Objective-C sources.
        /// </summary>
        static readonly string[] C_CPP = new string[] { "c", "cpp" };
        static readonly string[] M_MM = new string[] { "m", "mm" };

        NativeProgram CreateBigIl2CppNativeProgram(Func<CompilationRequestConfiguration, ILibrary> boehmGc, ILibrary xxHash, ILibrary zLib, ILibrary monoRuntimeDebugger)
        {
            var program = new NativeProgram("il2cpp");

            // Exceptions are always on for the big runtime; RTTI is added only when the toolchain
            // needs it for exceptions.
            program.Exceptions.Add(true);
            program.RTTI.Add(configuration => configuration.ToolChain.EnablingExceptionsRequiresRTTI);

            // xxHash is exported publicly only for the tiny profile; the debugger is linked only
            // when EnableDebugger is set.
            program.PublicLibraries.Add(IfTinyProfile, xxHash);
            program.Libraries.Add(boehmGc);
            program.Libraries.Add(zLib);
            program.Libraries.Add(IfCompileDebugger, monoRuntimeDebugger);

            // Skips the precompiled-header sources and any file whose full path contains
            // cmake-build or out/build, a plain substring match anywhere in the path.
            program.Sources.Add(BigLibIl2CppDirectory.Files(C_CPP, recurse: true).Where(f => f.FileName != "pch-cpp.cpp" && f.FileName != "pch-c.c" && !f.ToString().Contains("cmake-build") && !f.ToString().Contains("out/build")));
            program.Sources.Add(configuration => configuration.ToolChain.Platform is MacOSXPlatform, BigLibIl2CppDirectory.Files(M_MM, recurse: true));
            // The platform's own libil2cpp directory is added as sources only when a platform hook
            // reports a distribution directory.
            program.Sources.Add(IfPlatformHasDistributionDirectory, config => $"{PlatformDistributionDirectoryFor(config)}/libil2cpp");

            program.PublicIncludeDirectories.Add($"{BigLibIl2CppDirectory}/pch");
            program.PublicIncludeDirectories.Add($"{BigLibIl2CppDirectory}");
            program.PublicIncludeDirectories.Add($"{Il2CppDistributionDirectory}/external/baselib/Include");
            program.PublicIncludeDirectories.Add(Il2CppDistributionDirectory.Combine("libil2cpp/os/ClassLibraryPAL/brotli/include"));
            // Uses the platform distribution directory for baselib platform headers when one
            // exists, and otherwise the main distribution directory.
            program.PublicIncludeDirectories.Add(config => $"{PlatformDistributionDirectoryFor(config) ?? Il2CppDistributionDirectory}/external/baselib/Platforms/{config.ToolChain.Platform.Name}/Include");
            program.PublicIncludeDirectories.Add(IfPlatformHasDistributionDirectory, config => $"{PlatformDistributionDirectoryFor(config)}/libil2cpp");

            program.PublicDefines.Add("BASELIB_INLINE_NAMESPACE=il2cpp_baselib");
            program.PublicDefines.Add(config => ShouldBuildBaselibAsADynamicLibrary(config.Platform), "BASELIB_USE_DYNAMICLIBRARY=1");

            program.PublicDefines.Add(IfEnableDebugger, "IL2CPP_MONO_DEBUGGER=1");
            program.PublicDefines.Add(IfNotCompileDebugger, "IL2CPP_MONO_DEBUGGER_DISABLED");
            program.PublicDefines.Add("RUNTIME_IL2CPP");
            program.PublicDefines.Add(IfTinyProfile, "IL2CPP_TINY");
            program.PublicDefines.Add(IfTinyProfile, "IL2CPP_TINY_FROM_IL2CPP_BUILDER");

            program.PublicDefines.Add(c => c.SettingsForConversionAndCompilation.EnableTinyDiagnostics, "IL2CPP_TINY_DIAGNOSTICS");
            program.PublicDefines.Add(c => c.SettingsForConversionAndCompilation.GoogleBenchmark, "IL2CPP_GOOGLE_BENCHMARK");
            program.PublicDefines.Add(c => c.SettingsForConversionAndCompilation.EnableReload, "IL2CPP_ENABLE_RELOAD");

            program.PublicDefines.Add(config => config.ToolChain.Architecture.IsArm64, "TARGET_ARM64");

            // DataDirDefine is passed as a delegate, so the define is computed for each
            // configuration.
            program.Defines.Add(DataDirDefine);
            program.Defines.Add(IfDevelopmentMode, "IL2CPP_DEVELOPMENT=1");
            program.Defines.Add(configuration => configuration.CodeGen == CodeGen.Debug, "IL2CPP_DEBUG=1");

            // The brotli sources are kept out of lumping; leaf input caching is enabled for this
            // library.
            program.NonLumpableFiles.Add(Il2CppDistributionDirectory.Combine("libil2cpp/os/ClassLibraryPAL/brotli"));
            program.SupportLeafInputCaching.Add(true);

            program.CompilerSettings().Add(
                s => s.CompilationSettings.TreatWarningsAsErrors,
                c => c.WithWarningsAsErrors(true)
            );
            return program;
        }

        /// <summary>
        /// The tiny runtime is built with exceptions and RTTI off and without zlib or the debugger.
        /// Its defines mark it as tiny and debugger-disabled regardless of configuration.
        /// </summary>
        NativeProgram CreateTinyIl2CppNativeProgram(Func<CompilationRequestConfiguration, ILibrary> boehmGc, ILibrary xxHash)
        {
            var program = new NativeProgram("tiny");

            program.PublicLibraries.Add(xxHash);
            program.Libraries.Add(boehmGc);

            program.Exceptions.Add(false);
            program.RTTI.Add(false);

            program.Sources.Add(TinyLibIl2CppDirectory.Files(C_CPP, recurse: true).Where(f => f.FileName != "pch-cpp.cpp" && f.FileName != "pch-c.c"));
            // Adds the sources from five big-runtime subdirectories, leaving out every file under
            // a brotli directory.
            program.Sources.Add(new[] { "os", "utils", "vm-utils", "gc", "codegen" }.SelectMany(dir => BigLibIl2CppDirectory.Combine(dir).Files(C_CPP, recurse: true).Where(f => !f.HasDirectory("brotli")))
                .ToArray());
            program.Sources.Add(configuration => configuration.ToolChain.Platform is MacOSXPlatform, TinyLibIl2CppDirectory.Files(M_MM, recurse: true));

            program.PublicIncludeDirectories.Add($"{TinyLibIl2CppDirectory}/pch");
            program.PublicIncludeDirectories.Add($"{TinyLibIl2CppDirectory}");
            program.PublicIncludeDirectories.Add($"{BigLibIl2CppDirectory}");
            program.PublicIncludeDirectories.Add($"{Il2CppDistributionDirectory}/external/baselib/Include");
            // Unlike the big runtime, baselib platform headers always come from the main
            // distribution directory.
            program.PublicIncludeDirectories.Add((NativeProgramConfiguration config) => $"{Il2CppDistributionDirectory}/external/baselib/Platforms/{config.ToolChain.Platform.Name}/Include");

            program.PublicDefines.Add("BASELIB_INLINE_NAMESPACE=il2cpp_baselib");
            program.PublicDefines.Add(config => ShouldBuildBaselibAsADynamicLibrary(config.Platform), "BASELIB_USE_DYNAMICLIBRARY=1");

            program.PublicDefines.Add("IL2CPP_MONO_DEBUGGER_DISABLED");
            program.PublicDefines.Add("RUNTIME_IL2CPP");
            program.PublicDefines.Add("IL2CPP_TINY");
            program.PublicDefines.Add("IL2CPP_TINY_FROM_IL2CPP_BUILDER");

            // Development mode adds the tiny debug-metadata define alongside IL2CPP_DEVELOPMENT=1.
            program.PublicDefines.Add(IfDevelopmentMode, "IL2CPP_TINY_DEBUG_METADATA");
            program.PublicDefines.Add(c => c.SettingsForConversionAndCompilation.GoogleBenchmark, "IL2CPP_GOOGLE_BENCHMARK");
            program.PublicDefines.Add(c => c.SettingsForConversionAndCompilation.EnableReload, "IL2CPP_ENABLE_RELOAD");

            program.PublicDefines.Add(config => config.ToolChain.Architecture.IsArm64, "TARGET_ARM64");

            program.Defines.Add(DataDirDefine);
            program.Defines.Add(IfDevelopmentMode, "IL2CPP_DEVELOPMENT=1");
            program.Defines.Add(configuration => configuration.CodeGen == CodeGen.Debug, "IL2CPP_DEBUG=1");

            program.SupportLeafInputCaching.Add(true);

            program.CompilerSettings().Add(
                s => s.CompilationSettings.TreatWarningsAsErrors,
                c => c.WithWarningsAsErrors(true)
            );
            return program;
        }

        /// <summary>
        /// Registers the conversion action and wraps its result in a generated-code program in a
        /// single call.
        /// </summary>
        public ConversionResultNativeProgram SetupConversionAndReturnNativePrograms(ConversionRequest conversionRequest, SettingsForConversionAndCompilation settingsForConversionAndCompilation, string programname, string[] additionalArgs = null)
        {
            var conversionResult = SetupConversion(conversionRequest, settingsForConversionAndCompilation, additionalArgs);
            return NativeProgramsForConversionResults(conversionResult, programname);
        }

        /// <summary>
        /// The compilation request is not used; the program name delegate is invoked immediately.
        /// </summary>
        public ConversionResultNativeProgram NativeProgramsForConversionResults(ConversionResult conversionResult, CompilationRequest compilationRequest, Func<string> programName) => NativeProgramsForConversionResults(conversionResult, programName());

        public ConversionResultNativeProgram NativeProgramsForConversionResults(ConversionResult conversionResult, string programname)
        {
            var generatedCodeProgram = new NativeProgram(programname);
            generatedCodeProgram.Sources.Add(conversionResult.GeneratedCpp.Files);
            // Every generated file is kept out of lumping, so each compiles separately.
            generatedCodeProgram.NonLumpableFiles.Add(conversionResult.GeneratedCpp.Files);
            generatedCodeProgram.IncludeDirectories.Add(conversionResult.GeneratedCpp.Location);

            // With an external runtime, the big runtime is not linked, but its public include
            // directories and, further down, its public defines are copied in so the generated
            // code compiles against the same headers.
            generatedCodeProgram.IncludeDirectories.Add(IfExternalLibIl2Cpp, compilationRequest => ReusableNativePrograms.BigLibIL2CPP.PublicIncludeDirectories.For(compilationRequest));
            // The runtime library's build mode comes from StaticLibIl2Cpp for each configuration:
            // static when set, dynamic otherwise.
            generatedCodeProgram.Libraries.Add(IfBigLibIl2Cpp, compilationRequest => new NativeProgramAsLibrary(ReusableNativePrograms.BigLibIL2CPP) { BuildMode = compilationRequest.SettingsForConversionAndCompilation.StaticLibIl2Cpp ? NativeProgramLibraryBuildMode.Static : NativeProgramLibraryBuildMode.Dynamic });
            generatedCodeProgram.Libraries.Add(IfTinyLibIl2Cpp, compilationRequest => new NativeProgramAsLibrary(ReusableNativePrograms.TinyLibIL2CPP) { BuildMode = compilationRequest.SettingsForConversionAndCompilation.StaticLibIl2Cpp ? NativeProgramLibraryBuildMode.Static : NativeProgramLibraryBuildMode.Dynamic });
            // The external runtime is linked only if its file exists when the graph is evaluated;
            // otherwise no library is added for it.
            generatedCodeProgram.Libraries.Add(IfExternalLibIl2Cpp, compilationRequest => compilationRequest.SettingsForConversionAndCompilation.ExternalLibIl2Cpp.ToNPath().FileExists() ? new ILibrary[] { (NPath)compilationRequest.SettingsForConversionAndCompilation.ExternalLibIl2Cpp } : Array.Empty<ILibrary>());

            // Exceptions and RTTI match the runtime: on for big or external, off for tiny.
            generatedCodeProgram.Exceptions.Add(cfg => IfBigLibIl2Cpp(cfg) || IfExternalLibIl2Cpp(cfg));
            generatedCodeProgram.RTTI.Add(npc => IfBigLibIl2Cpp(npc) && npc.ToolChain.EnablingExceptionsRequiresRTTI);

            generatedCodeProgram.Defines.Add(configuration => configuration.CodeGen == CodeGen.Debug, "IL2CPP_DEBUG=1");
            generatedCodeProgram.Defines.Add(IfExternalLibIl2Cpp, compilationRequest => ReusableNativePrograms.BigLibIL2CPP.PublicDefines.For(compilationRequest));
            generatedCodeProgram.Defines.Add(IfCompileDebugger, compilationRequest => new[] { $"IL2CPP_DEBUGGER_PORT={compilationRequest.CompilationSettings.DebuggerPort}" });
            generatedCodeProgram.Defines.Add("HAVE_BDWGC_GC");
            generatedCodeProgram.Defines.Add("BASELIB_INLINE_NAMESPACE=il2cpp_baselib");
            generatedCodeProgram.Defines.Add(config => ShouldBuildBaselibAsADynamicLibrary(config.Platform), "BASELIB_USE_DYNAMICLIBRARY=1");

            // Leaf input caching is off for generated code, while both runtime libraries turn it
            // on.
            generatedCodeProgram.SupportLeafInputCaching.Add(false);

            generatedCodeProgram.CompilerSettings().Add(
                s => s.CompilationSettings.TreatWarningsAsErrors,
                c => c.WithWarningsAsErrors(true)
            );
            // The common settings are applied before the platform hooks run, so the hooks add to
            // what is already there.
            ApplySettingsValidForAllPrograms(generatedCodeProgram);

            foreach (var platformBuildLogic in PlatformBuildLogics)
            {
                platformBuildLogic.ConfigureGeneratedCodeProgram(generatedCodeProgram);
            }
            return new ConversionResultNativeProgram
            {
                GeneratedCode = generatedCodeProgram,
                MetadataFiles = conversionResult.MetadataFiles,
                SymbolFiles = conversionResult.SymbolFiles
            };
        }

        /// <summary>
        /// Forwards with addMetadataToPackage set to true.
        /// </summary>
        public AppPackage ConfigureAppPackage(AppPackage appPackage, ConversionResultNativeProgram conversionResult)
        {
            return ConfigureAppPackage(appPackage, conversionResult, addMetadataToPackage: true);
        }

        /// <summary>
        /// Platform hooks configure the package even when metadata is skipped. Metadata is added
        /// only when requested and present.
        /// </summary>
        public AppPackage ConfigureAppPackage(AppPackage appPackage, ConversionResultNativeProgram conversionResult, bool addMetadataToPackage)
        {
            foreach (var platformBuildLogic in PlatformBuildLogics)
            {
                platformBuildLogic.ConfigureAppPackage(appPackage, conversionResult);
            }

            if (!addMetadataToPackage || conversionResult.MetadataFiles == null)
                return appPackage;

            // Evaluated for each package configuration. The with expression makes a shallow copy,
            // so setting DestinationSubDirectory does not change the shared MetadataFiles.
            appPackage.DataFiles.Add((Il2CppAppPackageConfiguration config) =>
            {
                var metadataFiles = conversionResult.MetadataFiles with {};
                metadataFiles.DestinationSubDirectory = config.CompilationRequestConfiguration.CompilationSettings.RelativeDataPath;
                return metadataFiles;
            });
            return appPackage;
        }

        /// <summary>
        /// Places the metadata in RelativeDataPath next to the deployed binary. Nothing happens
        /// when there is no metadata or it already sits there; otherwise the binary gains a
        /// dependency on the deployed copies, so building it also deploys them.
        /// </summary>
        public void DeployMetadataFor(BuiltNativeProgram deployed, ConversionResultNativeProgram conversionResultNativeProgram, CompilationRequestConfiguration config)
        {
            var metadataDestination = (NPath)($"{deployed.Path.Parent}/{config.CompilationSettings.RelativeDataPath}");
            var deployedMetadata = conversionResultNativeProgram.MetadataFiles;
            if (deployedMetadata != null && deployedMetadata.Location != metadataDestination)
                Backend.Current.AddDependency(deployed.Path, deployedMetadata.DeployTo(metadataDestination).Files ?? Array.Empty<NPath>());
        }

        /// <summary>
        /// For each flag, several candidate paths are tried: the flag as written, its URL-decoded
        /// form, the value after the first equals sign, and the text after the first two
        /// characters. Every candidate that names an existing file is added, so one file can appear
        /// more than once. For example, --f=%22a%20b%22 decodes to a b.
        /// </summary>
        private static NPath[] GetInputFilesFromFlags(string flagsString)
        {
            var inputFiles = new List<NPath>();

            foreach (var flag in Unity.IL2CPP.Api.CompilationSettings.SplitFlags(flagsString))
            {
                {
                    var inputFile = flag.Trim('"').ToNPath();
                    if (inputFile.FileExists())
                        inputFiles.Add(inputFile);
                }

                {
                    var inputFile = Uri.UnescapeDataString(flag).Trim('"').ToNPath();
                    if (inputFile.FileExists())
                        inputFiles.Add(inputFile);
                }

                // Leading dashes are removed before splitting, and only the piece after the first
                // equals sign is tried. For example, --x=a=b gives the pieces x, a and b, and only
                // a is checked.
                var flagParts = flag.TrimStart('-').Split('=');
                if (flagParts.Length > 1)
                {
                    {
                        var inputFile = flagParts[1].Trim('"').ToNPath();
                        if (inputFile.FileExists())
                            inputFiles.Add(inputFile);
                    }

                    {
                        var inputFile = Uri.UnescapeDataString(flagParts[1]).Trim('"').ToNPath();
                        if (inputFile.FileExists())
                            inputFiles.Add(inputFile);
                    }
                }

                // Check if it's a link flag with a path and skip flag's "-?"
                if (flag.Length > 2 && flag[0] == '-')
                {
                    {
                        var inputFile = flag.Substring(2).Trim('"').ToNPath();
                        if (inputFile.FileExists())
                            inputFiles.Add(inputFile);
                    }
                    {
                        var inputFile = Uri.UnescapeDataString(flag.Substring(2)).Trim('"').ToNPath();
                        if (inputFile.FileExists())
                            inputFiles.Add(inputFile);
                    }
                }
            }

            return inputFiles.ToArray();
        }

        /// <summary>
        /// Output of NativeProgramsForConversionResults: the generated-code program plus the
        /// metadata and symbol bundles. Setters are internal, so only this assembly fills them.
        /// </summary>
        public class ConversionResultNativeProgram
        {
            public NativeProgram GeneratedCode { get; internal set; }
            public FilesBundle MetadataFiles { get; internal set; }
            public FilesBundle SymbolFiles { get; internal set; }
        }

        static Func<CompilationRequestConfiguration, bool> IfDevelopmentMode { get; } = config => config.SettingsForConversionAndCompilation.DevelopmentMode;

        /// <summary>
        /// Debug maps to None, Release and ForceOptimize to Medium, FastDev to Speed, and any other
        /// value to None.
        /// </summary>
        static internal global::Bee.NativeProgramSupport.OptimizationLevel OptimizationLevelFor(CompilationSettings settings)
        {
            switch (settings.Configuration)
            {
                case BuildConfiguration.Debug: return OptimizationLevel.None;
                case BuildConfiguration.ForceOptimize:
                case BuildConfiguration.Release: return OptimizationLevel.Medium;
                case BuildConfiguration.FastDev: return OptimizationLevel.Speed;
                default: return OptimizationLevel.None;
            }
        }

        /// <summary>
        /// Combines the inline linker flags with the contents named by LinkerFlagsFile into one
        /// array for the dynamic linker settings.
        /// </summary>
        internal static string[] LinkerFlagsFor(CompilationRequestConfiguration config)
        {
            return Utils.CombineLinkerFlags(config.CompilationSettings.LinkerFlags, config.CompilationSettings.LinkerFlagsFile);
        }
    }
}
