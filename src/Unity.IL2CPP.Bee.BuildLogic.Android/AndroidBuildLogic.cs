/*
 * Configures how IL2CPP output is built for Android: compiler and linker flags, extra runtime
 * sources, precompiled headers, Android NDK toolchain selection, and symbol handling after
 * linking. The build driver calls the overridden hooks, and each hook registers conditional
 * settings that apply only when the configuration targets this platform. After a program is
 * linked, PostProcessBuiltNativeProgram schedules objcopy actions that split it into a stripped
 * binary and separate debug files. The two private objcopy helpers pick llvm-objcopy or GNU
 * objcopy from the NDK version and add the build actions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.IL2CPP.Api;
using Bee.Core;
using Bee.NativeProgramSupport;
using Bee.Tools;
using Bee.Toolchain.Android;
using Bee.Toolchain.GNU;
using Bee.Toolchain.LLVM;
using NiceIO;
using NativeProgramConfiguration = Bee.NativeProgramSupport.NativeProgramConfiguration;

namespace Unity.IL2CPP.Bee.BuildLogic.Android
{
    public class AndroidBuildLogic : ClangBasedPlatformBuildLogic
    {
        /// <summary>
        /// Used as the first part of the error text thrown when no usable NDK is found.
        /// </summary>
        private const string SystemRequirements = "IL2CPP C++ code builder is unable to build C++ code. In order to build C++ code for Android, you must have the following NDK version installed:\n * Android NDK r23b\n\n";

        public override Platform Platform => new AndroidPlatform();

        /// <summary>
        /// True only for armv7 with an SDK of major version 21. Such configurations get full
        /// optimization instead of size optimization, and also link-time optimization in Release.
        /// </summary>
        private bool IsCompilerSizeOptimizationBuggy(NativeProgramConfiguration npc) =>
            npc.ToolChain.Architecture.IsArmv7 && npc.ToolChain.Sdk.Version.Major == 21;

        public AndroidBuildLogic(EnvironmentData data) : base(data)
        {
        }

        public override void ConfigureReusableNativePrograms(ReusableNativePrograms reusableNativePrograms)
        {
            // The Android logging source is compiled into the debugger runtime, and every .c and
            // .cpp file under external/xamarin-android is compiled into the big libil2cpp.
            reusableNativePrograms.MonoRuntimeDebugger.Sources.Add(ForMyPlatform, $"{MonoSourcesDirectory}/utils/mono-log-android.c");

            reusableNativePrograms.BigLibIL2CPP.Sources.Add(Il2CppDistributionDirectory.Combine("external/xamarin-android").Files(new[] { "c", "cpp" }));
        }

        public override void ApplySettingsValidForAllPrograms(global::Bee.NativeProgramSupport.NativeProgram program)
        {
            base.ApplySettingsValidForAllPrograms(program);

            // Non-Debug builds optimize for size, except in the armv7/SDK 21 case, which uses full
            // optimization.
            program.CompilerSettingsForClang().Add(ForMyPlatform, _ => _.CodeGen != CodeGen.Debug,
                (configuration, compiler) => compiler.WithOptimizationLevel(IsCompilerSizeOptimizationBuggy(configuration) ? OptimizationLevel.Full : OptimizationLevel.Size));

            // In Release, link-time optimization is turned on only for the armv7/SDK 21 case.
            // Every other Release configuration passes false.
            program.CompilerSettingsForClang().Add(ForMyPlatform, _ => _.CodeGen == CodeGen.Release,
                (configuration, compiler) => compiler.WithLinkTimeOptimization(IsCompilerSizeOptimizationBuggy(configuration)));

            // Thumb code generation is off for the whole program, and the krait signal handler
            // below is the one per-file exception.
            program.CompilerSettingsForAndroid().Add(
                ForMyPlatform,
                compiler => compiler.WithThumb(false));

            if (EnvironmentData.BdwgcDirectory != null)
            {
                // Only registered when a Bdwgc directory is configured, because the source path is
                // inside that directory.
                program.CompilerSettingsForAndroid().Add(ForMyPlatform,
                    compiler => compiler.WithThumb(true),
                    $"{BdwgcDirectory}/extra/krait_signal_handler.c");
            }

            // Bitcode is embedded exactly when the configuration targets bitcode, and the
            // non-executable-stack flag below is set only when it does not.
            program.CompilerSettingsForClang().Add(ForMyPlatform, (config, settings) => settings.WithEmbedBitcode(config.CompilationSettings.TargetBitcode));

            program.DynamicLinkerSettingsForLd().Add(ForMyPlatform, (config, settings) => settings.WithDisableExecStack(!config.CompilationSettings.TargetBitcode));

            // The arm-linux-androideabi-ld linker has a limit on the PLT size it can handle. If we go above the PLT limit, the user code in il2cpp.so might fail to call functions dynamically
            // present in libunity.so. That's why we use that --long-plt option.
            program.DynamicLinkerSettings().Add((c) => c.CompilationSettings.TargetBitcode && c.ToolChain.Platform == Platform && c.ToolChain.Architecture == Architecture.Armv7, settings => settings.WithCustomFlags_workaround("-Wl,--long-plt"));

            // PAC/BTI is enabled only for Arm64 on this platform, and only when the compilation
            // settings ask for it.
            program.CompilerSettingsForAndroid().Add(c => c.CompilationSettings.EnableArmPacBti && c.ToolChain.Platform == Platform && c.ToolChain.Architecture == Architecture.Arm64, compiler => compiler.WithPacBti(true));

            // The static linker is always given --format=gnu on this platform.
            program.StaticLinkerSettings().Add(ForMyPlatform, settings => (settings.WithCustomFlags_workaround("--format=gnu")));
        }

        public override void ConfigureGeneratedCodeProgram(global::Bee.NativeProgramSupport.NativeProgram generatedCodeProgram)
        {
            // Sources are copied into a separate collection so they can be split by extension
            // without changing the program's own source list.
            var sourceFiles = new CollectionWithConditions<NPath, NativeProgramConfiguration>();
            generatedCodeProgram.Sources.CopyTo(sourceFiles);

            // Files with any other extension match neither filter, so they get no per-file PCH.
            var cFiles = sourceFiles.ForAny().Where(f => f.HasExtension(".c")).ToArray();
            var cppFiles = sourceFiles.ForAny().Where(f => f.HasExtension(".cpp")).ToArray();

            // Of these four registrations, the IfBigLibIl2Cpp and IfTinyLibIl2Cpp conditions pick
            // the header directory. Each C file gets the C header and each C++ file gets the C++
            // header.
            generatedCodeProgram.PerFilePchs.Add(ForMyPlatform, IfBigLibIl2Cpp, $"{BigLibIl2CppDirectory}/pch/pch-c.h", cFiles);
            generatedCodeProgram.PerFilePchs.Add(ForMyPlatform, IfBigLibIl2Cpp, $"{BigLibIl2CppDirectory}/pch/pch-cpp.hpp", cppFiles);
            generatedCodeProgram.PerFilePchs.Add(ForMyPlatform, IfTinyLibIl2Cpp, $"{TinyLibIl2CppDirectory}/pch/pch-c.h", cFiles);
            generatedCodeProgram.PerFilePchs.Add(ForMyPlatform, IfTinyLibIl2Cpp, $"{TinyLibIl2CppDirectory}/pch/pch-cpp.hpp", cppFiles);

            // Export all dynamic symbols so that we can see them when debugging
            generatedCodeProgram.DynamicLinkerSettingsForAndroid().Add(
                ForMyPlatform,
                linker => linker.WithExportAllDynamicSymbols(true));

            // Wrap sigaction so that breakpad can listen to signals and call the right manual signal handlers.
            generatedCodeProgram.DynamicLinkerSettingsForAndroid().Add(
                ForMyPlatform,
                linker => linker.WithWrappedSymbol("sigaction"));

            // log: for __android_log_print
            generatedCodeProgram.Libraries.Add(ForMyPlatform, new SystemLibrary("log"));

            // Must come after dependent libraries on linux
            generatedCodeProgram.Libraries.Add(ForMyPlatform, npc => npc.ToolChain.Architecture.IsX86, new SystemLibrary("atomic"));

            // add the current directory as the allowed load path when building a package for testing
            generatedCodeProgram.DynamicLinkerSettingsForLd().Add(
                ForMyPlatform,
                c => c.CompilationSettings.BuildPackageForTesting,
                linker => linker.WithDynamicLibraryLoadPath("."));
        }

        /// <summary>
        /// Replaces the linked binary with a stripped copy that carries a debug link, and keeps the
        /// unstripped copy and an extracted symbol file as deployable symbols. For example,
        /// libil2cpp.so becomes objcopy_&lt;hash&gt;/libil2cpp.dbg.so (the copy),
        /// stripped/libil2cpp.so, libil2cpp.sym.so, and the final libil2cpp.so.
        /// </summary>
        public override BuiltNativeProgram PostProcessBuiltNativeProgram(BuiltNativeProgram builtNativeProgram, ConversionRequest conv, CompilationRequestConfiguration config)
        {
            // Create unique folder based on paths to built object files as well as platform/architecture/etc.
            // This is important because tundra caches the instructions that were ran for a given output location
            // and if we run multiple instructions to that same output location, we will get undefined behavior.
            var objCopyOutputCacheHash = KnuthHash.Create();
            // The hash covers both the output paths and the configuration identifier, so two
            // configurations that build the same paths still get different folders.
            objCopyOutputCacheHash.Add(builtNativeProgram.Paths);
            objCopyOutputCacheHash.Add(config.Identifier);

            var objCopyOutputBaseDirectory = $"{Backend.Current.ArtifactsPath}/objcopy_{objCopyOutputCacheHash.GetStringValue(4)}";

            // Shared libraries keep a trailing .so on their .dbg and .sym names. Executables get
            // bare .dbg and .sym suffixes.
            var isSharedLibrary = builtNativeProgram is DynamicLibrary;

            // Copy the original binary into to our unique folder and then use objcopy to create a stripped binary
            var debugBinary = CopyTool.Instance().Setup(objCopyOutputBaseDirectory + "/" + builtNativeProgram.Path.FileNameWithoutExtension + (isSharedLibrary ? ".dbg.so" : ".dbg"), builtNativeProgram.Path);
            // Debug builds strip only debug symbols, and every other CodeGen strips everything.
            var strippedBinary = ObjCopy.Setup(config.ToolChain, debugBinary, objCopyOutputBaseDirectory + "/stripped/" + builtNativeProgram.Path.FileName, config.CodeGen == CodeGen.Debug ? StripOptions.StripDebugSymbols : StripOptions.StripAll);
            var symbols = ObjCopySetupWithRemoveSection(config.ToolChain, debugBinary, objCopyOutputBaseDirectory + "/" + builtNativeProgram.Path.FileNameWithoutExtension + (isSharedLibrary ? ".sym.so" : ".sym"), StripOptions.ExtractOnly, ".debug_*");
            // The debug link added to the final binary points at the .sym file, and the record
            // copy keeps all other fields of the original program.
            var strippedProgram = builtNativeProgram with { MainBinary = ObjCopySetupWithAddDebugLink(config.ToolChain, strippedBinary, objCopyOutputBaseDirectory + "/" + builtNativeProgram.Path.FileName, symbols) };
            // The original program's symbols stay in the collection, and the two new debug files
            // are added after them.
            strippedProgram.Symbols = new DeployablesCollection<IDeployable> { builtNativeProgram.Symbols, new DeployableFile(debugBinary), new DeployableFile(symbols) };
            builtNativeProgram = strippedProgram;

            return base.PostProcessBuiltNativeProgram(builtNativeProgram, conv, config);
        }

        /// <summary>
        /// This version is only printed as a recommendation. Selection below accepts any NDK that
        /// can build.
        /// </summary>
        private static readonly Version NdkSupportedVersion = new Version(23, 1);

        public override ToolChain UserAvailableToolchainFor(Architecture architecture, NPath? toolChainPath, NPath? sysRootPath, bool targetIsSimulator = false)
        {
            // Candidates are ordered as follows: an explicitly given toolchain path first, then
            // the user default, then installed NDKs from newest to oldest. Nulls and repeated
            // entries are dropped, and the first one that can build on this host is used.
            AndroidNdkLocator toolchainLocator = AndroidNdk.Locator(architecture);
            AndroidNdk toolchain = null;
            if (toolChainPath != null)
            {
                toolchain = toolchainLocator.UseSpecific(toolChainPath);
            }

            // For example, if no path is given, the user default is X, and versions 22 and 23 are
            // installed, the order is X, 23, 22.
            var candidates = toolchainLocator.SystemInstalledSdks.OrderByDescending(s => s).Prepend(toolchainLocator.UserDefault).Where(s => s != null).Prepend(toolchain).Where(s => s != null).Distinct().ToArray();

            var availableAndUsableToolchain = candidates.FirstOrDefault(s => s.CanBuild);
            if (availableAndUsableToolchain == null)
            {
                var builder = new System.Text.StringBuilder(SystemRequirements);
                builder.AppendLine($"Unable to detect any compatible Android NDK installation!");
                // Only candidates that were found but cannot build are listed. If none were found
                // at all, the message names no locations.
                foreach (var found in candidates)
                {
                    if (!found.CanBuild)
                        builder.AppendLine($" * Found Android NDK installation at \"{found.Path}\" but building is not supported on this host");
                }

                builder.AppendLine();
                builder.AppendLine($"The correct Android NDK can be installed through Unity Hub.");
                builder.AppendLine();

                // Thrown instead of returning null, so callers never get a missing toolchain from
                // this method.
                throw new ToolchainNotFoundException(builder.ToString());
            }
            System.Console.WriteLine($"Using Android NDK version {availableAndUsableToolchain.Version} " +
                $"(Recommended version: {NdkSupportedVersion})");
            System.Console.WriteLine($" found at path \"{availableAndUsableToolchain.Path}\"");
            return new AndroidNdkToolchain(availableAndUsableToolchain);
        }

        public override ToolChain PinnedToolchainFor(Architecture architecture, NPath il2cpp_deps)
        {
            // The pinned NDK is read from a folder under il2cpp_deps. HostPlatform.Pick selects
            // the folder for the current host: linux, mac or win.
            var toolchain = new AndroidNdkR23B(architecture,($"{il2cpp_deps}/{HostPlatform.Pick("android-ndk-linux", "android-ndk-mac", "android-ndk-win")}"), AndroidNdkR23B.k_Version);
            return new AndroidNdkToolchain(toolchain);
        }

        /// <summary>
        /// Uses the same .dbg or .dbg.so suffix as the debug copy from
        /// PostProcessBuiltNativeProgram. The path is derived from the program's own path, not from
        /// the objcopy folder.
        /// </summary>
        protected override NPath SymbolFileForUsymFrom(BuiltNativeProgram builtNativeProgram)
        {
            string extension = ".dbg";
            if (builtNativeProgram is DynamicLibrary)
                extension = ".dbg.so";
            return builtNativeProgram.Path.ChangeExtension(extension);
        }

        protected override NPath OutputDirectoryForUsym(BuiltNativeProgram builtNativeProgram, ConversionRequest conv, CompilationRequestConfiguration config)
        {
            var outputDirectory = base.OutputDirectoryForUsym(builtNativeProgram, conv, config);

            // Dynamic libraries get one more subfolder named after the platform. Other outputs use
            // the base directory unchanged.
            if (builtNativeProgram is DynamicLibrary)
                return outputDirectory.Combine(config.PlatformName);
            else
                return outputDirectory;
        }

        private static NPath ObjCopySetupWithRemoveSection(ToolChain toolchain, NPath inputFile, NPath targetFile, StripOptions options, string sectionName)
        {
            var ndk = (AndroidNdk)toolchain.Sdk;
            // NDK major version 23 and newer use llvm-objcopy from the LLVM tools, while older
            // NDKs use the GNU objcopy.
            var llvmObjcopyPath = (ndk!.Version.Major >= 23) ? new NPath($"{ndk!.LlvmTools}/llvm-objcopy") : new NPath($"{ndk!.GNUTools}/objcopy");
            var deps = new List<NPath> { inputFile };

            var arguments = new List<string>
            {
                ObjCopy.FlagForOptions(options),
                inputFile.InQuotes(SlashMode.Native),
                targetFile.InQuotes(SlashMode.Native)
            };

            // A null section name leaves out the --remove-section argument, so only the strip-mode
            // flag and the two paths are passed.
            if (sectionName != null)
            {
                arguments.Add($"--remove-section=" + sectionName);
            }
            // Declares the output file and its inputs so the backend can order the action after
            // the file that produces its input, and cache the result locally.
            Backend.Current.AddAction("NdkObjCopy", new[] { targetFile }, deps.ToArray(), llvmObjcopyPath.InQuotes(SlashMode.Native),
                arguments.ToArray(),
                false, null, null, true, false, false, null, null, null, null, null, null, CachingMode.CacheableLocally, null, null,
                " ");
            return targetFile;
        }

        private static NPath ObjCopySetupWithAddDebugLink(ToolChain toolchain, NPath inputFile, NPath targetFile, NPath debugFile)
        {
            var ndk = (AndroidNdk)toolchain.Sdk;
            var llvmObjcopyPath = (ndk!.Version.Major >= 23) ? new NPath($"{ndk!.LlvmTools}/llvm-objcopy") : new NPath($"{ndk!.GNUTools}/objcopy");
            // The debug file is listed as an input so this action runs after the symbol file
            // exists and is rebuilt when that file changes.
            var deps = new List<NPath> { inputFile, debugFile };

            var arguments = new List<string>
            {
                inputFile.InQuotes(SlashMode.Native),
                targetFile.InQuotes(SlashMode.Native),
                $"--add-gnu-debuglink=" + debugFile.InQuotes(SlashMode.Native)
            };

            Backend.Current.AddAction("NdkObjCopy", new[] { targetFile }, deps.ToArray(), llvmObjcopyPath.InQuotes(SlashMode.Native),
                arguments.ToArray(),
                false, null, null, true, false, false, null, null, null, null, null, null, CachingMode.CacheableLocally, null, null,
                " ");
            return targetFile;
        }
    }
}
