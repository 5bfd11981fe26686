/*
 * Sets up IL2CPP builds in a build graph. It defines reusable native libraries (Boehm GC, zlib,
 * xxHash, a Mono debugger and two IL2CPP runtime variants). It registers the conversion, combined
 * conversion-and-compile and link actions with the current backend. It also wraps generated C++ in
 * a native program that links the right runtime. The constructor creates the libraries in
 * dependency order, adds shared settings and then hands them to each platform logic; the setup
 * methods later read that shared ReusableNativePrograms and PlatformBuildLogics state. Conditional
 * settings are predicates on a CompilationRequestConfiguration, so one program definition yields
 * different flags per configuration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Bee.Core;
using Bee.NativeProgramSupport;
using Bee.Tools;
using NiceIO;
using Unity.Api.Attributes;
using Unity.IL2CPP.Api;
using Unity.IL2CPP.Bee.BuildLogic;
using AlreTro.Api;

namespace Unity.IL2CPP.Bee.BuildLogic
{
    /// <summary>
    /// Holds the library definitions and platform hooks that every setup method below reuses; an
    /// instance is tied to one EnvironmentData and one array of platform logics for its whole
    /// lifetime.
    /// </summary>
    public sealed class BuildLogic
    {
        /// <summary>
        /// Root of the IL2CPP distribution; the big, tiny and bdwgc directory properties below are
        /// built by appending the environment's relative folder names to it.
        /// </summary>
        private NPath Il2CppDistributionDirectory => EnvironmentData.Il2CppDistributionDirectory;
        private EnvironmentData EnvironmentData { get; }
        private PlatformBuildLogic[] PlatformBuildLogics { get; }
        private ReusableNativePrograms ReusableNativePrograms { get; }

        private NPath DirectoryHoldingLinkerAndIL2CPP => EnvironmentData.DirectoryHoldingLinkerAndIL2CPP;
        
        /// <summary>
        /// Extensions used for recursive C and C++ source scans; M_MM holds the Objective-C
        /// extensions, which are added only for macOS targets.
        /// </summary>
        private static readonly string[] C_CPP = new string[]{"c", "cpp"};
        private static readonly string[] M_MM = new string[]{"m", "mm"};
        
        private NPath BigLibIl2CppDirectory => $"{Il2CppDistributionDirectory}/{EnvironmentData.BigLibIl2CppDirectory}";
        private NPath TinyLibIl2CppDirectory => $"{Il2CppDistributionDirectory}/{EnvironmentData.TinyLibIl2CppDirectory}";
        private NPath BdwgcDirectory => $"{Il2CppDistributionDirectory}/{EnvironmentData.BdwgcDirectory}";

        /// <summary>
        /// True only for WindowsPlatform, UniversalWindowsPlatform, XboxOnePlatform and
        /// WindowsGamesPlatform; those get BASELIB_USE_DYNAMICLIBRARY=1 in both runtimes and in
        /// generated code, and every other platform leaves it undefined.
        /// </summary>
        public static bool ShouldBuildBaselibAsADynamicLibrary(Platform platform) =>
            platform is WindowsPlatform or UniversalWindowsPlatform or XboxOnePlatform or WindowsGamesPlatform;

        public BuildLogic(EnvironmentData environmentData, PlatformBuildLogic[] platformBuildLogics)
        {
            EnvironmentData = environmentData;
            PlatformBuildLogics = platformBuildLogics;

            // Used here only to create the eglib and debugger programs, both located under the
            // distribution directory.
            var mono = new MonoBuildLogic(Il2CppDistributionDirectory);
            
            // Libraries without dependencies are created first, because the debugger and both
            // runtime variants take their static-library forms as inputs below.
            ReusableNativePrograms = new ReusableNativePrograms()
            {
                BoehmGC = CreateBoehmNativeProgram(),
                ZLib = new NativeProgram("zlib")
                {
                    Sources = { Il2CppDistributionDirectory.Combine("external/zlib") },
                    NonLumpableFiles = { Il2CppDistributionDirectory.Combine("external/zlib") }
                },
                XXHash = new NativeProgram("xxhash")
                {
                    Sources = { Il2CppDistributionDirectory.Combine("external/xxHash") },
                    PublicIncludeDirectories = { Il2CppDistributionDirectory.Combine("external/xxHash") }
                },

                MonoEgLibRuntimeDebugger = mono.CreateEgLibProgram()
            };
            // The debugger links against Boehm GC and eglib, so it can only be created after both
            // are set on the object.
            ReusableNativePrograms.MonoRuntimeDebugger =
                mono.CreateRuntimeDebuggerProgram(ReusableNativePrograms.BoehmGC.AsStaticLibrary(), ReusableNativePrograms.MonoEgLibRuntimeDebugger.AsStaticLibrary());
            
            ReusableNativePrograms.TinyLibIL2CPP = CreateTinyIl2CppNativeProgram(ReusableNativePrograms.BoehmGC.AsStaticLibrary(), ReusableNativePrograms.XXHash.AsStaticLibrary());
            // Both runtime variants are defined side by side and
            // NativeProgramsForConversionResults picks one per configuration; only the big variant
            // takes zlib and the debugger.
            ReusableNativePrograms.BigLibIL2CPP = CreateBigIl2CppNativeProgram(ReusableNativePrograms.BoehmGC.AsStaticLibrary(), ReusableNativePrograms.XXHash.AsStaticLibrary(), ReusableNativePrograms.ZLib.AsStaticLibrary(), ReusableNativePrograms.MonoRuntimeDebugger.AsStaticLibrary());
            
            // Write-barrier defines go only on the GC and the two runtimes, and as public defines,
            // so code that uses these libraries is compiled with the same values.
            foreach (var nativeProgram in new[]{ReusableNativePrograms.BoehmGC, ReusableNativePrograms.BigLibIL2CPP, ReusableNativePrograms.TinyLibIL2CPP})
            {
                // Validation turns on strict barriers and barrier validation together.
                nativeProgram.PublicDefines.Add(
                    compilationRequest => compilationRequest.SettingsForConversionAndCompilation.WriteBarrierValidation, new[]
                    {
                        "IL2CPP_ENABLE_STRICT_WRITE_BARRIERS=1",
                        "IL2CPP_ENABLE_WRITE_BARRIER_VALIDATION=1"
                    });
                    
                // Barriers are on when incremental GC is requested or validation is on. For
                // example, a time slice of 3 with validation off yields
                // IL2CPP_ENABLE_WRITE_BARRIERS=1 here and IL2CPP_INCREMENTAL_TIME_SLICE=3 below; a
                // slice of 0 with validation on yields the three barrier defines and no time
                // slice.
                nativeProgram.PublicDefines.Add(
                    npc => npc.CompilationSettings.IncrementalGCTimeSlice > 0 || npc.SettingsForConversionAndCompilation.WriteBarrierValidation,
                    new[]{"IL2CPP_ENABLE_WRITE_BARRIERS=1"});
                
                // The slice value is read from each configuration when defines are evaluated, so
                // different configurations of the same program can get different slices.
                nativeProgram.PublicDefines.Add(
                    config => config.CompilationSettings.IncrementalGCTimeSlice > 0,
                    compilationRequest =>
                        new[]
                        {
                            $"IL2CPP_INCREMENTAL_TIME_SLICE={compilationRequest.CompilationSettings.IncrementalGCTimeSlice}"
                        }
                );
            }

            // Optimization level, custom flags and warning policies apply to every reusable
            // library, not only to the three handled above.
            foreach(var np in ReusableNativePrograms.All)
                ApplySettingsValidForAllPrograms(np);
            
            // Platform logic runs after the shared settings so it can extend them; SetupBaseLib is
            // optional and, when set, is given both runtime variants in turn.
            foreach (var platformBuildLogic in PlatformBuildLogics)
            {
                platformBuildLogic.ConfigureReusableNativePrograms(ReusableNativePrograms);
                platformBuildLogic.SetupBaseLib?.Invoke(ReusableNativePrograms.BigLibIL2CPP);
                platformBuildLogic.SetupBaseLib?.Invoke(ReusableNativePrograms.TinyLibIL2CPP);
            }
        }

        /// <summary>
        /// Enabled means the debugger is requested and not switched off, while IfCompileDebugger
        /// only checks the request. With EnableDebugger true and DebuggerOff true, the debugger
        /// library is still linked into the big runtime, but neither IL2CPP_MONO_DEBUGGER=1 nor
        /// IL2CPP_MONO_DEBUGGER_DISABLED is defined.
        /// </summary>
        static private System.Func<CompilationRequestConfiguration, bool> IfEnableDebugger { get; } = compilationRequest => compilationRequest.SettingsForConversionAndCompilation.EnableDebugger && !compilationRequest.SettingsForConversionAndCompilation.DebuggerOff;
        /// <summary>
        /// Exact, case-sensitive comparison against the profile name.
        /// </summary>
        static private System.Func<CompilationRequestConfiguration, bool> IfTinyProfile { get; } = npc => npc.SettingsForConversionAndCompilation.Dotnetprofile == "UnityTiny";
        /// <summary>
        /// The tiny runtime is chosen only for the tiny profile without an active debugger. For
        /// example, profile UnityTiny with EnableDebugger true and DebuggerOff false selects the
        /// big runtime; the same with DebuggerOff true selects the tiny one.
        /// </summary>
        static public System.Func<CompilationRequestConfiguration, bool> IfTinyLibIl2Cpp { get; } = compilationRequest => IfTinyProfile(compilationRequest) && !IfEnableDebugger(compilationRequest);
        /// <summary>
        /// Exact negation of IfTinyLibIl2Cpp, so for any configuration exactly one runtime variant
        /// matches.
        /// </summary>
        static public System.Func<CompilationRequestConfiguration, bool> IfBigLibIl2Cpp { get; } = compilationRequest => !IfTinyLibIl2Cpp(compilationRequest);
        /// <summary>
        /// The lambda reads IfCompileDebugger when it is invoked, not when it is created, so
        /// declaring that property on the next line causes no initialization-order problem.
        /// </summary>
        static private System.Func<CompilationRequestConfiguration, bool> IfNotCompileDebugger { get; } = npc => !IfCompileDebugger(npc);
        static private System.Func<CompilationRequestConfiguration, bool> IfCompileDebugger { get; } = npc => npc.SettingsForConversionAndCompilation.EnableDebugger;
        static private System.Func<CompilationRequestConfiguration, bool> IfDevelopmentMode { get; } = config => config.SettingsForConversionAndCompilation.DevelopmentMode;

        /// <summary>
        /// Adds the settings every native program gets, reusable libraries and generated code
        /// alike. Each entry is a callback evaluated per configuration, so no compilation setting
        /// is read until the build graph resolves it.
        /// </summary>
        private void ApplySettingsValidForAllPrograms(NativeProgram program)
        {
            program.CompilerSettings().Add(
                (config, compiler) => compiler.WithOptimizationLevel(config.CompilationSettings.ToOptimizationLevel()));
            // A non-null flags string is passed on as one custom flag, without being split.
            program.CompilerSettings().Add((config, compiler) => config.CompilationSettings.CompilerFlags != null ? compiler.WithCustomFlags(new[] { config.CompilationSettings.CompilerFlags }) : compiler);
            // Linker flags come from the LinkerFlags extension at the end of this file, which
            // prefers inline flags over the flags file.
            program.LinkerSettings()
                .Add((config, linker) =>
                    config.LinkerFlags() != null ? linker.WithCustomFlags_workaround(new[] { config.LinkerFlags() }) : linker);

            foreach (var platformBuildLogic in PlatformBuildLogics)
            {
                platformBuildLogic.ApplySettingsValidForAllPrograms(program);
                
                // Warning policies are added only for configurations that this platform logic
                // claims through ForMyPlatform.
                program.CompilerSettings().Add(platformBuildLogic.ForMyPlatform,
                    (config, compiler) => compiler.WithWarningPolicies(platformBuildLogic.WarningPoliciesFor(config)));
            }
        }

        /// <summary>
        /// Boehm GC program. Exceptions follow the big runtime choice, as does RTTI when the
        /// toolchain needs it for exceptions, so the tiny runtime gets a GC compiled without them.
        /// </summary>
        NativeProgram CreateBoehmNativeProgram()
        {
            var np = new NativeProgram("bdwgc");
            np.Exceptions.Add(IfBigLibIl2Cpp);
            np.RTTI.Add(npc => IfBigLibIl2Cpp(npc) && npc.ToolChain.EnablingExceptionsRequiresRTTI);
            
            np.Sources.Add(BdwgcDirectory.Combine("extra/gc.c"));
            np.Sources.Add(BdwgcDirectory.Combine("extra/krait_signal_handler.c"));
            // Both sources are kept out of lumping so each is compiled as a unit of its own.
            np.NonLumpableFiles.Add(BdwgcDirectory.Combine("extra/gc.c"));
            np.NonLumpableFiles.Add(BdwgcDirectory.Combine("extra/krait_signal_handler.c"));
            
            // libatomic_ops headers are private to the GC build; only its include folder is
            // exported to users.
            np.IncludeDirectories.Add(new NPath($"{BdwgcDirectory}/libatomic_ops/src"));
            np.PublicIncludeDirectories.Add(new NPath($"{BdwgcDirectory}/include"));
            
            // Private defines for the collector build; the version numbers are fixed here and not
            // read from the sources.
            np.Defines.Add("HAVE_BOEHM_GC");
            np.Defines.Add("DEFAULT_GC_NAME=\"BDWGC\"");
            np.Defines.Add("ALL_INTERIOR_POINTERS=1");
            np.Defines.Add("GC_GCJ_SUPPORT=1");
            np.Defines.Add("JAVA_FINALIZATION=1");
            np.Defines.Add("NO_EXECUTE_PERMISSION=1");
            np.Defines.Add("GC_NO_THREADS_DISCOVERY=1");
            np.Defines.Add("IGNORE_DYNAMIC_LOADING=1");
            np.Defines.Add("GC_DONT_REGISTER_MAIN_STATIC_DATA=1");
            np.Defines.Add("GC_VERSION_MAJOR=7");
            np.Defines.Add("GC_VERSION_MINOR=7");			
            np.Defines.Add("GC_VERSION_MICRO=0");
            np.Defines.Add("GC_THREADS=1");
            np.Defines.Add("USE_MMAP=1");
            np.Defines.Add("USE_MUNMAP=1");
            
            // Builds using the tiny runtime drop atexit and getenv use from the collector.
            np.Defines.Add(IfTinyLibIl2Cpp, new[] { "DONT_USE_ATEXIT=1", "NO_GETENV=1" });
            np.Defines.Add(IfDevelopmentMode, new[] { "IL2CPP_DEVELOPMENT=1" });
            // Public, so every consumer compiles against the collector as a statically linked
            // library.
            np.PublicDefines.Add("GC_NOT_DLL");

            // Warnings become errors only when the compilation settings ask for it; the same rule
            // is repeated on every program defined below.
            np.CompilerSettings().Add(s => s.CompilationSettings.TreatWarningsAsErrors, c => c.WithWarningsAsErrors(true));
            return np;
        }

		/// <summary>
		/// Replaces a missing profiler output path, or one without a .traceevents extension, with a
		/// path derived from the generated C++ folder. It writes into the settings object shared
		/// with the caller, so it must run before the arguments are rendered and before the
		/// action's profiling file is read.
		/// </summary>
		private static void SetupProfilerOutputFileForInnerIl2CppInvocation(Il2CppCommandLineArguments il2cppArgs)
		{
			if (il2cppArgs.SettingsForConversionAndCompilation.ProfilerReport)
			{
				if (il2cppArgs.SettingsForConversionAndCompilation.ProfilerOutputFile == null || !il2cppArgs.SettingsForConversionAndCompilation.ProfilerOutputFile.ToNPath().HasExtension(new[] { "traceevents" }))
				{
					il2cppArgs.SettingsForConversionAndCompilation.ProfilerOutputFile = ProfilerOutputFileFor(il2cppArgs.ConversionRequest.Generatedcppdir, "il2cpp_conv");
				}
			}
		}

		/// <summary>
		/// Registers the conversion-only step (no C++ compile) as a background action and returns
		/// the conversion result read from the request's paths. Empty data and symbol folders are
		/// filled in on the caller's request object as Data and Symbols inside the generated C++
		/// directory.
		/// </summary>
		public ConversionResult SetupConversion(ConversionRequest conversionRequest,
            SettingsForConversionAndCompilation settingsForConversionAndCompilation,
            string[] additionalArgs = null)
        {
            if (string.IsNullOrEmpty(conversionRequest.DataFolder))
                conversionRequest.DataFolder = conversionRequest.Generatedcppdir + "/Data";
            if(string.IsNullOrEmpty(conversionRequest.SymbolsFolder))
                conversionRequest.SymbolsFolder = conversionRequest.Generatedcppdir + "/Symbols";
            var commandLineArguments = new Il2CppCommandLineArguments
            {
                ConversionRequest = conversionRequest,
                CompileCpp = false,
                ConvertToCpp = true,
                SettingsForConversionAndCompilation = settingsForConversionAndCompilation
            };

			SetupProfilerOutputFileForInnerIl2CppInvocation(commandLineArguments);
			// Caller arguments come after the generated ones and after any IL2CPP_ADDITIONAL_ARGS
			// value.
			var args = ToCommandLine(commandLineArguments).Concat(additionalArgs ?? Array.Empty<string>());
            // No compilation request is passed, so only conversion inputs are collected.
            var inputfiles =
                InputFilesFrom(commandLineArguments.ConversionRequest,
                    commandLineArguments.SettingsForConversionAndCompilation, null);
            // Outputs are taken from attributes on the request and settings; additionalTargets
            // become extra dependencies of the action.
            var (targets, additionalTargets) = ObjectsAsAPI.ExtractTargetsFromAttributesIn(conversionRequest, settingsForConversionAndCompilation);

            // The action is only registered here; unexpected tool output is allowed and it is
            // scheduled in the background.
            Backend.Current.AddAction(
                actionName: "IL2CPP_CodeGen",
                targetFiles: targets,
                inputs: inputfiles.ToArray(),
                executableStringFor: EnvironmentData.Il2CppInvocationString,
                commandLineArguments: args.ToArray(),
                allowUnexpectedOutput: true,
                allowedOutputSubstrings:  null,
                backgroundScheduling: true,
                runsOutsideProjectRootAndIsNotDependentOnIt: false,
                runOnMacInsideRosetta: false,
                overrideInputsForDependencyCalculation: null,
                allAdditionalDependencies: additionalTargets,
                allowDuplicateOutputs: null,
                additionalInputsThatCannotBeFoundByScanning: null,
                additionalFileProducedForProfiling: settingsForConversionAndCompilation.ProfilerReport ? (NPath)settingsForConversionAndCompilation.ProfilerOutputFile : null);

            return ConversionResult.ConversionResultReadFromDisk(conversionRequest);
        }

        /// <summary>
        /// Builds an absolute .traceevents path in the backend artifacts folder from the prefix and
        /// a hash of the directory, so the file name depends on which directory is given. For
        /// example, prefix il2cpp_conv yields artifacts/il2cpp_conv_&lt;hash&gt;.traceevents.
        /// </summary>
        private static string ProfilerOutputFileFor(string directory, string prefix)
        {
            var kh = new KnuthHash();
            kh.Add(directory);
			return $"{Backend.Current.ArtifactsPath}/{prefix}_{kh.GetStringValue(4)}.traceevents".ToNPath().MakeAbsolute().ToString();
        }

        /// <summary>
        /// Renders arguments for a compile-only invocation; unlike the setup methods it registers
        /// no action and does not fill in a profiler path.
        /// </summary>
        public string[] IL2CPPCompileCppCommandLineFor(CompilationRequest compilationRequest, SettingsForConversionAndCompilation sharedSettings)
        {
            return ToCommandLine(new Il2CppCommandLineArguments
            {
                ConvertToCpp = false,
                CompileCpp = true,
                CompilationRequest = compilationRequest,
                SettingsForConversionAndCompilation = sharedSettings
            }).ToArray();
        }

    /// <summary>
    /// Registers one action that both converts and compiles, and returns its main output. The
    /// default data folder here is metadata inside the generated C++ directory, and no symbols
    /// folder is filled in.
    /// </summary>
    public NPath SetupConversionAndOldCompilation(ConversionRequest conversionRequest,
            CompilationRequest compilationRequest,
            SettingsForConversionAndCompilation settingsForConversionAndCompilation)
        {

            if (string.IsNullOrEmpty(conversionRequest.DataFolder))
                conversionRequest.DataFolder = conversionRequest.Generatedcppdir + "/metadata";
            var commandLineArguments = new Il2CppCommandLineArguments
            {
                ConversionRequest = conversionRequest,
                CompilationRequest = compilationRequest,
                CompileCpp = true,
                ConvertToCpp = true,
                SettingsForConversionAndCompilation = settingsForConversionAndCompilation
            };

			SetupProfilerOutputFileForInnerIl2CppInvocation(commandLineArguments);
			var args = ToCommandLine(commandLineArguments);

            var inputfiles =
                InputFilesFrom(commandLineArguments.ConversionRequest,
                    commandLineArguments.SettingsForConversionAndCompilation,
                    commandLineArguments.CompilationRequest);
            // Files named in compiler flags, linker flags or the linker flags file become inputs,
            // so changing them reruns the action; the flags file is read now, while the graph is
            // set up.
            if(!string.IsNullOrEmpty(compilationRequest.Settings.CompilerFlags))
                inputfiles = inputfiles.Append(GetInputFilesFromFlags(compilationRequest.Settings.CompilerFlags));
            if(!string.IsNullOrEmpty(compilationRequest.Settings.LinkerFlags))
                inputfiles = inputfiles.Append(GetInputFilesFromFlags(compilationRequest.Settings.LinkerFlags));
            if(!string.IsNullOrEmpty(compilationRequest.Settings.LinkerFlagsFile))
                inputfiles = inputfiles.Append(GetInputFilesFromFlags(compilationRequest.Settings.LinkerFlagsFile.ToNPath().ReadAllText()));

            var (targets, additionalTargets) = ObjectsAsAPI.ExtractTargetsFromAttributesIn(conversionRequest, settingsForConversionAndCompilation, compilationRequest);
            // The folder holding the compile output becomes an extra dependency. This also leaves
            // additionalTargets with at least one element, so First() in the return has a value
            // when targets is null or empty.
            additionalTargets = additionalTargets.Append(compilationRequest.Outputpath.ToNPath().Parent).ToArray();

            Backend.Current.AddAction("IL2CPP_CodeGenAndCompile", targets,
                inputfiles.ToArray(),
                executableStringFor: EnvironmentData.Il2CppInvocationString,
                commandLineArguments: args.ToArray(),
                allowUnexpectedOutput: true,
                allAdditionalDependencies: additionalTargets,
                additionalFileProducedForProfiling: settingsForConversionAndCompilation.ProfilerReport ? (NPath)settingsForConversionAndCompilation.ProfilerOutputFile : null);

            return targets?.FirstOrDefault() ?? additionalTargets.First();
        }

        /// <summary>
        /// A non-blank ALRETRO_ADDITIONAL_ARGS value is appended as one argument, not split on
        /// spaces, ahead of the caller's extra arguments.
        /// </summary>
        private IEnumerable<string> LinkerArgsFor(LinkRequest linker, String[] additionalArgsCmdLine = null)
        {
            string additionalArg = Environment.GetEnvironmentVariable("ALRETRO_ADDITIONAL_ARGS");

            var args = OptionObjectsGraph.ToCommandLine(linker);
            if (!string.IsNullOrWhiteSpace(additionalArg))
                args = args.Append(additionalArg);

            return args.Concat(additionalArgsCmdLine ?? Array.Empty<string>());
        }

        public FilesBundle SetupLink(LinkRequest linkRequest,
            string[] additionalArgs = null)
        {
            // Takes the link inputs from attributes on the request itself.
            return SetupLinkWithExplicitInputFiles(linkRequest, ObjectsAsAPI.ExtractInputFilesFromAttributesIn(linkRequest).ToArray(), additionalArgs);
        }

        public FilesBundle SetupLinkWithExplicitInputFiles(LinkRequest linkRequest,
            NPath[] inputFiles,
            string[] additionalArgs = null)
        {
            var args = LinkerArgsFor(linkRequest, additionalArgs);

            // Every file in the tool directory is an input, so a change to the linker or IL2CPP
            // binaries reruns the link.
            var inputs = inputFiles.Concat(DirectoryHoldingLinkerAndIL2CPP.Files());

            // Same path rule as for conversion, with the hash taken from the link output path.
            if (linkRequest.ProfilerReport)
			{
				if (linkRequest.ProfilerOutputFile == null || !linkRequest.ProfilerOutputFile.ToNPath().HasExtension(new[] { "traceevents" }))
				{
					linkRequest.ProfilerOutputFile = ProfilerOutputFileFor(linkRequest.Out, "alretro");
				}
			}

            var (targets, additionalTargets) = ObjectsAsAPI.ExtractTargetsFromAttributesIn(linkRequest);

            Backend.Current.AddAction("AlreTro", targets.ToArray(),
                inputs.ToArray(),
                executableStringFor: EnvironmentData.LinkerInvocationString,
                commandLineArguments: args.ToArray(),
                allowUnexpectedOutput: true,
                allAdditionalDependencies: additionalTargets,
                additionalFileProducedForProfiling: linkRequest.ProfilerReport ? (NPath)linkRequest.ProfilerOutputFile : null);

            // Returns the files at the output location with those four extensions, as read from
            // disk.
            return FilesBundle.ReadFromDisk((NPath)linkRequest.Out, new[] { "dll", "exe", "winmd", "pdb" });
        }

        /// <summary>
        /// Lazy sequence: tool-directory files first, then attribute inputs of the requests,
        /// leaving out .rsp files. Conversion alone passes null here for the compilation request.
        /// </summary>
        IEnumerable<NPath> InputFilesFrom(ConversionRequest conversionRequest,
            SettingsForConversionAndCompilation settingsForConversionAndCompilation,
            CompilationRequest compilationRequest)
        {
            foreach (var f in DirectoryHoldingLinkerAndIL2CPP.Files())
                yield return f;

            foreach (var inputFile in ObjectsAsAPI.ExtractInputFilesFromAttributesIn(conversionRequest, settingsForConversionAndCompilation, compilationRequest).Where(f => !f.HasExtension(".rsp")))
                yield return inputFile;
        }

        /// <summary>
        /// Renders the argument object; a non-blank IL2CPP_ADDITIONAL_ARGS value is appended as one
        /// extra argument without splitting.
        /// </summary>
        IEnumerable<string> ToCommandLine(Il2CppCommandLineArguments commandLineArguments)
        {
            string additionalArgs = Environment.GetEnvironmentVariable("IL2CPP_ADDITIONAL_ARGS");
            var il2cpparg = OptionObjectsGraph.ToCommandLine(commandLineArguments).ToArray();
            return string.IsNullOrWhiteSpace(additionalArgs) ? il2cpparg : il2cpparg.Append(additionalArgs);
        }

        /// <summary>
        /// Full runtime: exceptions are always on, RTTI follows the toolchain's needs, Boehm GC and
        /// zlib are always linked, and the debugger is linked only when IfCompileDebugger holds.
        /// </summary>
        private NativeProgram CreateBigIl2CppNativeProgram(ILibrary boehmGc, ILibrary xxHash, ILibrary zLib, ILibrary monoRuntimeDebugger)
        {
            var np = new NativeProgram("il2cpp");
            np.Exceptions.Add(true);
            np.RTTI.Add(configuration => configuration.ToolChain.EnablingExceptionsRequiresRTTI);
            
            // Matters when the tiny profile falls back to this runtime because the debugger is
            // enabled.
            np.PublicLibraries.Add(IfTinyProfile, new [] {xxHash});

            np.Libraries.Add(boehmGc);
            np.Libraries.Add(zLib);
            np.Libraries.Add(IfCompileDebugger, new[] {monoRuntimeDebugger});

            // Recursive scan that skips the precompiled-header sources and anything under a path
            // containing cmake-build or out/build.
            np.Sources.Add(BigLibIl2CppDirectory.Files(C_CPP, true).Where(f => f.FileName != "pch-cpp.cpp" && f.FileName != "pch-c.c" && !f.ToString().Contains("cmake-build") && !f.ToString().Contains("out/build")));
            np.Sources.Add(configuration => configuration.ToolChain.Platform is MacOSXPlatform, BigLibIl2CppDirectory.Files(M_MM, true));
            np.PublicIncludeDirectories.Add((NPath)$"{BigLibIl2CppDirectory}/pch");
            np.PublicIncludeDirectories.Add((NPath)$"{BigLibIl2CppDirectory}");
            np.PublicIncludeDirectories.Add((NPath)$"{Il2CppDistributionDirectory}/external/baselib/Include");
            np.PublicIncludeDirectories.Add(Il2CppDistributionDirectory.Combine("libil2cpp/os/ClassLibraryPAL/brotli/include"));
            // Per-platform baselib headers are picked by the toolchain platform name when the
            // configuration is evaluated.
            np.PublicIncludeDirectories.Add(config => (NPath) $"{Il2CppDistributionDirectory}/external/baselib/Platforms/{config.ToolChain.Platform.Name}/Include");
            np.PublicDefines.Add("BASELIB_INLINE_NAMESPACE=il2cpp_baselib");
            np.PublicDefines.Add(config => ShouldBuildBaselibAsADynamicLibrary(config.Platform), "BASELIB_USE_DYNAMICLIBRARY=1");

            // One of these two defines is set, except when the debugger is compiled but switched
            // off, where neither is.
            np.PublicDefines.Add(IfEnableDebugger, new[] { "IL2CPP_MONO_DEBUGGER=1" });
            np.PublicDefines.Add(IfNotCompileDebugger, new[] { "IL2CPP_MONO_DEBUGGER_DISABLED" });
            np.PublicDefines.Add("RUNTIME_IL2CPP");

            np.PublicDefines.Add(IfTinyProfile, new[] { "IL2CPP_TINY", "IL2CPP_TINY_FROM_IL2CPP_BUILDER" });
            np.PublicDefines.Add(config => config.SettingsForConversionAndCompilation.EnableTinyDiagnostics, new[] { "IL2CPP_TINY_DIAGNOSTICS" });
            np.PublicDefines.Add(config => config.SettingsForConversionAndCompilation.GoogleBenchmark, new[] { "IL2CPP_GOOGLE_BENCHMARK" });
            np.PublicDefines.Add(config => config.SettingsForConversionAndCompilation.EnableReload, new[] { "IL2CPP_ENABLE_RELOAD" });

            np.PublicDefines.Add(config => config.ToolChain.Architecture.IsArm64, "TARGET_ARM64");
            // Bakes the relative data path into the runtime; DeployMetadataFor copies metadata to
            // the same relative path next to the built program.
            np.Defines.Add(compilationRequest => "IL2CPP_DEFAULT_DATA_DIR_PATH=" + compilationRequest.CompilationSettings.RelativeDataPath);
            np.Defines.Add(IfDevelopmentMode, new[] { "IL2CPP_DEVELOPMENT=1" });
            np.Defines.Add(configuration => configuration.CodeGen == CodeGen.Debug, "IL2CPP_DEBUG=1");
            
            // brotli sources are kept out of lumping.
            np.NonLumpableFiles.Add(Il2CppDistributionDirectory.Combine("libil2cpp/os/ClassLibraryPAL/brotli"));

            np.CompilerSettings().Add(s => s.CompilationSettings.TreatWarningsAsErrors, c => c.WithWarningsAsErrors(true));
            return np;
        }
        
        /// <summary>
        /// Tiny runtime: no exceptions or RTTI, xxHash always public, the debugger always disabled,
        /// and the tiny defines set for every configuration.
        /// </summary>
        private NativeProgram CreateTinyIl2CppNativeProgram(ILibrary boehmGc, ILibrary xxHash)
        {
            var np = new NativeProgram("tiny");
            np.PublicLibraries.Add(xxHash);
            np.Libraries.Add(boehmGc);
            np.Exceptions.Add(false);
            np.RTTI.Add(false);

            np.Sources.Add(TinyLibIl2CppDirectory.Files(C_CPP, true).Where(f => f.FileName != "pch-cpp.cpp" && f.FileName != "pch-c.c"));
            // Reuses these subfolders of the big runtime's sources, except files inside a brotli
            // folder; the other big-runtime sources are not built into this variant.
            np.Sources.Add(new[] {"os", "utils", "vm-utils", "gc", "codegen"}.SelectMany(dir =>
                BigLibIl2CppDirectory.Combine(dir).Files(C_CPP, true).Where(f => !f.HasDirectory("brotli"))).ToArray());
            np.Sources.Add(configuration => configuration.ToolChain.Platform is MacOSXPlatform, TinyLibIl2CppDirectory.Files(M_MM, true));

            np.PublicIncludeDirectories.Add((NPath)$"{TinyLibIl2CppDirectory}/pch");
            np.PublicIncludeDirectories.Add((NPath)$"{TinyLibIl2CppDirectory}");
            np.PublicIncludeDirectories.Add((NPath)$"{BigLibIl2CppDirectory}");
            np.PublicIncludeDirectories.Add((NPath)$"{Il2CppDistributionDirectory}/external/baselib/Include");
            np.PublicIncludeDirectories.Add(Il2CppDistributionDirectory.Combine("libil2cpp/os/ClassLibraryPAL/brotli/include"));
            np.PublicIncludeDirectories.Add(config => (NPath) $"{Il2CppDistributionDirectory}/external/baselib/Platforms/{config.ToolChain.Platform.Name}/Include");

            np.PublicDefines.Add("BASELIB_INLINE_NAMESPACE=il2cpp_baselib");
            np.PublicDefines.Add(config => ShouldBuildBaselibAsADynamicLibrary(config.Platform), "BASELIB_USE_DYNAMICLIBRARY=1");
            
            np.PublicDefines.Add("IL2CPP_MONO_DEBUGGER_DISABLED");
            np.PublicDefines.Add("RUNTIME_IL2CPP");
            
            np.PublicDefines.Add("IL2CPP_TINY");
            np.PublicDefines.Add("IL2CPP_TINY_FROM_IL2CPP_BUILDER");
            // In development mode the tiny runtime also keeps debug metadata.
            np.PublicDefines.Add(IfDevelopmentMode, new[] { "IL2CPP_TINY_DEBUG_METADATA" });
            np.PublicDefines.Add(config => config.SettingsForConversionAndCompilation.GoogleBenchmark, new[] { "IL2CPP_GOOGLE_BENCHMARK" });
            np.PublicDefines.Add(config => config.SettingsForConversionAndCompilation.EnableReload, new[] { "IL2CPP_ENABLE_RELOAD" });

            np.PublicDefines.Add(config => config.ToolChain.Architecture.IsArm64, "TARGET_ARM64");
            np.Defines.Add(config => "IL2CPP_DEFAULT_DATA_DIR_PATH=" + config.CompilationSettings.RelativeDataPath);
            np.Defines.Add(IfDevelopmentMode, new[] { "IL2CPP_DEVELOPMENT=1" });
            np.Defines.Add(configuration => configuration.CodeGen == CodeGen.Debug, "IL2CPP_DEBUG=1");

            np.CompilerSettings().Add(s => s.CompilationSettings.TreatWarningsAsErrors, c => c.WithWarningsAsErrors(true));
            return np;
        }
        
        /// <summary>
        /// Registers the conversion action, then wraps its result in a native program.
        /// </summary>
        public ConversionResultNativeProgram SetupConversionAndReturnNativePrograms(ConversionRequest conversionRequest,
            SettingsForConversionAndCompilation settingsForConversionAndCompilation,
            string programname, string[] additionalArgs = null)
        {           
            var conversionResult = SetupConversion(conversionRequest, settingsForConversionAndCompilation, additionalArgs);

            return NativeProgramsForConversionResults(conversionResult, programname);
        }

        /// <summary>
        /// Builds the native program for generated C++ and links the runtime variant that each
        /// configuration selects; since the two predicates negate each other, every configuration
        /// links exactly one.
        /// </summary>
        public ConversionResultNativeProgram NativeProgramsForConversionResults(ConversionResult conversionResult, string programname)
        {
            var generatedCode = new NativeProgram(programname);
            generatedCode.Sources.Add(conversionResult.GeneratedCpp.Files);
            // Generated files are never lumped together.
            generatedCode.NonLumpableFiles.Add(conversionResult.GeneratedCpp.Files);
            generatedCode.IncludeDirectories.Add(conversionResult.GeneratedCpp.Location);

			generatedCode.Libraries.Add(IfBigLibIl2Cpp, new [] { this.ReusableNativePrograms.BigLibIL2CPP.AsStaticLibrary() });
            generatedCode.Libraries.Add(IfTinyLibIl2Cpp, new [] { this.ReusableNativePrograms.TinyLibIL2CPP.AsStaticLibrary() });
            generatedCode.Exceptions.Add(IfBigLibIl2Cpp);
            generatedCode.RTTI.Add(npc => IfBigLibIl2Cpp(npc) && npc.ToolChain.EnablingExceptionsRequiresRTTI);
            generatedCode.Defines.Add(configuration => configuration.CodeGen == CodeGen.Debug, "IL2CPP_DEBUG=1");

            // The port is read per configuration, and only when the debugger is compiled.
            generatedCode.Defines.Add(IfCompileDebugger, compilationRequest => new[] { $"IL2CPP_DEBUGGER_PORT={compilationRequest.CompilationSettings.DebuggerPort}" });
            
            generatedCode.Defines.Add("HAVE_BDWGC_GC");
            generatedCode.Defines.Add("BASELIB_INLINE_NAMESPACE=il2cpp_baselib");
            generatedCode.Defines.Add(config => ShouldBuildBaselibAsADynamicLibrary(config.Platform), "BASELIB_USE_DYNAMICLIBRARY=1");

            generatedCode.CompilerSettings().Add(s => s.CompilationSettings.TreatWarningsAsErrors, c => c.WithWarningsAsErrors(true));

            // Shared settings and platform hooks are applied last, after everything set above.
            this.ApplySettingsValidForAllPrograms(generatedCode);
            
            foreach (var platformBuildLogic in PlatformBuildLogics)
                platformBuildLogic.ConfigureGeneratedCodeProgram(generatedCode);

            return new ConversionResultNativeProgram
            {
                GeneratedCode = generatedCode,
                MetadataFiles = conversionResult.MetadataFiles,
                SymbolFiles = conversionResult.SymbolFiles
            };
        }

        /// <summary>
        /// Makes the built program depend on copies of the metadata placed in its own folder under
        /// the relative data path. For example, a program at out/game with data path Data gets its
        /// metadata copied into out/Data. Nothing is added when there is no metadata or it already
        /// sits there.
        /// </summary>
        public void DeployMetadataFor(BuiltNativeProgram deployed, ConversionResultNativeProgram conversionResultNativeProgram, CompilationRequestConfiguration config)
        {
            var deployedLocationForMetadata = (NPath)$"{deployed.Path.Parent}/{config.CompilationSettings.RelativeDataPath}";
            if (conversionResultNativeProgram.MetadataFiles?.Files == null || conversionResultNativeProgram.MetadataFiles.Files.Length == 0)
            {
                return;
            }
            else if(conversionResultNativeProgram.MetadataFiles.Location == deployedLocationForMetadata)
            {
                return;
            }
            else
            {
                // A null result from DeployTo becomes an empty array, which adds no dependency
                // files.
                Backend.Current.AddDependency(deployed.Path, conversionResultNativeProgram.MetadataFiles.DeployTo(deployedLocationForMetadata) ?? Array.Empty<NPath>());
            }
        }

        /// <summary>
        /// Result of wrapping a conversion: the program to build plus the metadata and symbol
        /// bundles. The setters are internal, so only this assembly fills them.
        /// </summary>
        public class ConversionResultNativeProgram
        {
            public NativeProgram GeneratedCode { get; internal set; }
            public FilesBundle MetadataFiles { get; internal set; }
            public FilesBundle SymbolFiles { get; internal set; }
        }

        /// <summary>
        /// Collects existing files named anywhere in a flags string so they can become action
        /// inputs. Each split flag is tried as a path and URL-unescaped, as the part after the
        /// first '=' once leading dashes are removed, and, for flags starting with a dash, as the
        /// text after the first two characters. Every form has surrounding quotes trimmed.
        /// </summary>
        private static NPath[] GetInputFilesFromFlags(string flagsString)
        {
             var candidateInputFiles = new List<NPath>();
             foreach (var flag in CompilationSettings.SplitFlags(flagsString))
             {
                var candidatePath = flag.Trim('"').ToNPath();
                // Only files that exist now are kept; a path without escapes passes both this
                // check and the unescaped one, so it can be added twice.
                if (candidatePath.FileExists())
                {
                    candidateInputFiles.Add(candidatePath);
                }

                candidatePath = Uri.UnescapeDataString(flag).Trim('"').ToNPath();
                if (candidatePath.FileExists())
                {
                    candidateInputFiles.Add(candidatePath);
                }

                // For --map=out.txt the part out.txt is tried; for -a=b=c Split yields three parts
                // and only b is tried.
                var args = flag.TrimStart('-').Split('=');
                if (args.Length > 1)
                {
                    candidatePath = args[1].Trim('"').ToNPath();
                    if (candidatePath.FileExists())
                    {
                        candidateInputFiles.Add(candidatePath);
                    }

                    candidatePath = Uri.UnescapeDataString(args[1]).Trim('"').ToNPath();
                    if (candidatePath.FileExists())
                    {
                        candidateInputFiles.Add(candidatePath);
                    }
                }

                //check for -lfile and -jfile
                if (flag.Length > 2 && flag[0] == '-')
                {
                    // For example -l/libs/x.a checks /libs/x.a, and a quoted form has its quotes
                    // removed first.
                    candidatePath = flag.Substring(2).Trim('"').ToNPath();
                    if (candidatePath.FileExists())
                    {
                        candidateInputFiles.Add(candidatePath);
                    }

                    candidatePath = Uri.UnescapeDataString(flag.Substring(2)).Trim('"').ToNPath();
                    if (candidatePath.FileExists())
                    {
                        candidateInputFiles.Add(candidatePath);
                    }
                }
            }
            return candidateInputFiles.ToArray();
        }
    }

        static class CompilationSettingExtension
        {
            /// <summary>
            /// Debug maps to Disabled, Release and Development to Speed, FastDevelopment to
            /// FullWithoutLTO, and any other configuration to Disabled.
            /// </summary>
            internal static OptimizationLevel ToOptimizationLevel(this CompilationSettings settings)
            {
                switch (settings.Configuration)
                {
                    case BuildConfiguration.Debug:
                        return OptimizationLevel.Disabled;
                    case BuildConfiguration.Release:
                    case BuildConfiguration.Development:
                        return OptimizationLevel.Speed;
                    case BuildConfiguration.FastDevelopment:
                        return OptimizationLevel.FullWithoutLTO;
                    default:
                        return OptimizationLevel.Disabled;
                }
            }
        }

        static class CompilationRequestConfigurationExtensions
        {
            /// <summary>
            /// Inline linker flags win over the flags file; the file is read on every call, and
            /// null means no linker flags.
            /// </summary>
            internal static string LinkerFlags(this CompilationRequestConfiguration config)
            {
                if (config.CompilationSettings.LinkerFlags != null)
                {
                    return config.CompilationSettings.LinkerFlags;
                }
                else if (config.CompilationSettings.LinkerFlagsFile != null)
                {
                    return config.CompilationSettings.LinkerFlagsFile.ToNPath().ReadAllText();
                }
                return null;
            }
        }
}
