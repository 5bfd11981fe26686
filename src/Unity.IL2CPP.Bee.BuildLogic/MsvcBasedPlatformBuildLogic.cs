using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Bee.NativeProgramSupport;
using Bee.NativeProgramSupport.Building;
using Bee.Toolchain.VisualStudio;
using NiceIO;

namespace Unity.IL2CPP.Bee.BuildLogic
{
    /// <summary>
    /// Compiler and linker settings shared by MSVC-based platforms. Every customization is gated by
    /// ForMyPlatform, so it only touches configurations of the subclass's platform.
    /// </summary>
    public abstract class MsvcBasedPlatformBuildLogic : PlatformBuildLogic
    {
        NativeProgramAsLibrary LackeyLibrary { get; }

        /// <summary>
        /// Executable and DLL are told apart by comparing the requested output extension with the
        /// toolchain's formats. An output matching neither counts as neither. The cast assumes
        /// every configuration is a CompilationRequestConfiguration.
        /// </summary>
        protected static bool IsWindowsExecutable(NativeProgramConfiguration npc) => ((CompilationRequestConfiguration)npc).CompilationSettings.OutputFileExtension == npc.ToolChain.ExecutableFormat.Extension;
        protected static bool IsWindowsDll(NativeProgramConfiguration npc) => ((CompilationRequestConfiguration)npc).CompilationSettings.OutputFileExtension == npc.ToolChain.DynamicLibraryFormat.Extension;
        protected static bool GenerateUSymFile(NativeProgramConfiguration npc) => ((CompilationRequestConfiguration)npc).SettingsForConversionAndCompilation.GenerateUsymFile;


        protected MsvcBasedPlatformBuildLogic(Unity.IL2CPP.Api.EnvironmentData environmentData) : base(environmentData)
        {
            var lackeyProgram = new NativeProgram("Libil2cppLackey")
            {
                Sources = { environmentData.Il2CppDistributionDirectory + "/Libil2cppLackey/DllMain.cpp" },
                Exceptions = { false }
            };

            ApplySettingsValidForAllPrograms(lackeyProgram);
            // With DllMain as the entry point and /NODEFAULTLIB, no CRT startup code runs before
            // DllMain.
            lackeyProgram.DynamicLinkerSettingsForMsvc().Add(l => l.WithEntryPoint("DllMain"));
            lackeyProgram.DynamicLinkerSettingsForMsvc().Add(l => l.WithCustomFlags_workaround(new[] { "/NODEFAULTLIB" }));
            lackeyProgram.DynamicLinkerSettingsForMsvc().Add(l => l.WithStrippedSymbolsFile(false)); // workaround: stripping dll causes CloseHandle to crash when called by il2cpp::os::Event::Dispose

            // The lackey is always a DLL and always built with debug code generation, whatever
            // configuration the program linking it uses.
            LackeyLibrary = new NativeProgramAsLibrary(lackeyProgram){ BuildMode = NativeProgramLibraryBuildMode.DynamicOnly, ConfigurationCustomizationCallback = c => c.WithCodeGen(CodeGen.Debug)};
        }
        
        public override void ApplySettingsValidForAllPrograms(NativeProgram program)
        {
            var settings = program.CompilerSettingsForMsvc();

            settings.Add(
                c => ForMyPlatform(c),
                (c, s) => s
                    .WithDebugInformationFormat(DebugInformationFormat.None)
                    .WithExceptionSettings(ExceptionSettings.Cpp)

                    .WithUnicode(true) //DOTNET-159, Go Wide - Accounts to Errors on Windows 10
                    .WithIteratorDebugging(IteratorDebugging.Disabled) //DOTNET-334 Disable iterator debugging
                    .WithDefines(new[] { $"WINDOWS_SDK_BUILD_VERSION={((VisualStudioSdk)c.ToolChain.Sdk).SdkBuildVersion}" })
                    .WithDefines(new[] { "WIN32", "NOMINMAX", "_CRT_SECURE_NO_WARNINGS", "_SCL_SECURE_NO_WARNINGS" }));

            // Additional security checks apply only to release builds that link the CRT.
            settings.Add(
                c => ForMyPlatform(c),
                c => c.CodeGen == CodeGen.Release && !c.CompilationSettings.DontLinkCrt,
                s => s.WithAdditionalSecurityChecks(true));

            settings.Add(
                c => ForMyPlatform(c),
                c => c.CodeGen == CodeGen.Release, // The performance flags don't matter for debug builds, but hamper debuggability by reordering code, so only pass these flags to release builds.
                settings => settings.WithCustomFlags(new[]{ "/Zc:inline", })); // http://stackoverflow.com/questions/23170658/understanding-force-inline-and-vc-function-behavior/23170969#23170969

            // This condition is the complement of the release-only one above, so each build gets
            // exactly one of /Zc:inline and /Oi.
            settings.Add(
                c => ForMyPlatform(c),
                c => c.CodeGen != CodeGen.Release,
                settings => settings.WithCustomFlags(new[] { "/Oi" }));


        }

        public override void ConfigureReusableNativePrograms(ReusableNativePrograms reusableNativePrograms)
        {
            // Only executables link the lackey DLL and define LIBIL2CPP_IS_IN_EXECUTABLE.
            // BigLibIL2CPP gets both, TinyLibIL2CPP only the define, and DLL outputs get neither.
            reusableNativePrograms.BigLibIL2CPP.Libraries.Add(
                c => ForMyPlatform(c),
                c => IsWindowsExecutable(c),
                LackeyLibrary);

            reusableNativePrograms.BigLibIL2CPP.Defines.Add(
                c => ForMyPlatform(c),
                c => IsWindowsExecutable(c),
                new[] {"LIBIL2CPP_IS_IN_EXECUTABLE=1"});

            reusableNativePrograms.TinyLibIL2CPP.Defines.Add(
                c => ForMyPlatform(c),
                c => IsWindowsExecutable(c),
                new[] { "LIBIL2CPP_IS_IN_EXECUTABLE=1" });

            // These win32 sources are the ones MonoBuildLogic drops by name, so this platform adds
            // them back.
            reusableNativePrograms.MonoEgLibRuntimeDebugger.Sources.Add(
                c => ForMyPlatform(c),
                $"{MonoSourcesDirectory}/eglib/gunicode-win32.c");

            reusableNativePrograms.MonoRuntimeDebugger.Sources.Add(
                c => ForMyPlatform(c),
                $"{MonoSourcesDirectory}/utils/mono-os-wait-win32.c");

            // The silenced warnings are appended to the existing policies rather than replacing
            // them.
            reusableNativePrograms.MonoRuntimeDebugger.CompilerSettingsForMsvc().Add(
                c => ForMyPlatform(c),
                s => s.WithWarningPolicies(s.WarningPolicies.Concat(new[]
                {
                    new WarningAndPolicy("4244", WarningPolicy.Silent),
                    new WarningAndPolicy("4267", WarningPolicy.Silent),
                    new WarningAndPolicy("4047", WarningPolicy.Silent),
                    new WarningAndPolicy("4197", WarningPolicy.Silent),
                }).ToArray()));


            // This is a public define, so programs linking BoehmGC compile with it too.
            reusableNativePrograms.BoehmGC.PublicDefines.Add(
                c => ForMyPlatform(c),
                new[] { "WIN32_THREADS", });
        }

        public override void ConfigureGeneratedCodeProgram(NativeProgram generatedCodeProgram)
        {
            var settings = generatedCodeProgram.DynamicLinkerSettingsForMsvc();

            settings.Add(c => ForMyPlatform(c), d => d.WithIncrementalLinking(IncrementalLinkingMode.NoIncrementalLinking));
            settings.Add(c => ForMyPlatform(c), l => l.WithNoDefaultLibs("uuid.lib").WithCustomFlags_workaround(new[] { "/IGNORE:4104", "/IGNORE:4206" }));

            // /WX reaches the linker only when the compile settings treat warnings as errors.
            settings.Add(c => ForMyPlatform(c), c => c.CompilationSettings.TreatWarningsAsErrors, l => l.WithCustomFlags_workaround(new[] { "/WX" }));
            // A DLL gets the Console subsystem, an executable the Windows subsystem below.
            settings.Add(c => ForMyPlatform(c), c => IsWindowsDll(c), l => l.WithSubSystemType(SubSystemType.Console));

            // Without the CRT, wWinMain itself is the entry point. Otherwise the CRT startup
            // wWinMainCRTStartup runs first and then calls wWinMain.
            settings.Add(
                c => ForMyPlatform(c),
                c => IsWindowsExecutable(c),
                (c,l) => l
                    .WithEntryPoint(c.CompilationSettings.DontLinkCrt ? "wWinMain" : "wWinMainCRTStartup")
                    .WithSubSystemType(SubSystemType.Windows));

            settings.Add(
                c => ForMyPlatform(c) && !GenerateUSymFile(c) && c.Config == CodeGen.Release, //usym force creates debug symbols, so can't strip it.
                // Unfortunately it seems to be impossible to strip MSVC debug symbols in a usable way.  The /OPT:REF setting seems to have no effect and
                // /DEBUG:FASTLINK has the same effect in the end.  /DEBUG:NONE directs the debugger to the full .pdb file, which is not what we want.
				//
                // Fortunately developers are used to having large debug symbols on Windows, so the distribution size increase is not quite as annoying.
				//
                // For more details see DOTNET-1195.
                config =>
                {
                    // Only SDK major versions 14 and 15 match. Any other version leaves the linker
                    // debug mode untouched.
                    var major = config.ToolChain.Sdk.Version.Major;
                    return major == 14 || major == 15;
                },
                l => l.WithDebugMode(LinkerDebugMode.FullDebug)
                // Note: to enable "stripping" of debug symbols (i.e. prevent the linker from writing into the .pdb file), we should pass "/PDBSTRIPPED:<...>" (notice the "D" instead of the "B").
            );

            // Applies to every configuration of the platform, whatever the conditions above
            // decided.
            settings.Add(c => ForMyPlatform(c), l => l.WithStrippedSymbolsFile(false));
        }

        /// <summary>
        /// Every listed warning is silenced for all configurations. Removing an entry makes it
        /// visible again, and it may fail builds that treat warnings as errors.
        /// </summary>
        public override WarningAndPolicy[] WarningPoliciesFor(CompilationRequestConfiguration config) =>
            new List<string>
            {
                "4102", // unreferenced label
                "4800", // 'uint16_t' : forcing value to bool 'true' or 'false' (performance warning)
                "4056", // overflow in floating-point constant arithmetic
                "4190", // 'il2cppQueueOwnedWorkItem': has C-linkage specified, but returns UDT 'il2cpp::gc::GarbageCollector::WeakPtr<T>' which is incompatible with C
                "4723", // potential divide by 0
                "4467", // usage of ATL attributes is deprecated
                "4503",
                "4996", // unsafe string operations
                "4200", // nonstandard extension used : zero-sized array in struct/union
                "4834", // discarding return value of function with 'nodiscard' attribute
                "4722", // destructor never returns, potential memory leak
            }.Select(s => new WarningAndPolicy(s, WarningPolicy.Silent)).ToArray();
				
        /// <summary>
        /// Baselib is used as a DLL with its pdb, linked through its import library. All three
        /// files are expected directly in baseLibDir.
        /// </summary>
        protected override PrecompiledLibrary[] GetBaseLibLibrariesForBaselibDirPath(NPath baseLibDir, NativeProgramConfiguration config)
        {
            return new PrecompiledLibrary[]
            {
                new MsvcDynamicLibrary($"{baseLibDir}/baselib.dll", $"{baseLibDir}/baselib.pdb"),
                new StaticLibrary($"{baseLibDir}/baselib.dll.lib"),
            };
        }

        /// <summary>
        /// The usym is made from the pdb beside the built binary. For example, Game.exe gives
        /// Game.pdb.
        /// </summary>
        protected override NPath SymbolFileForUsymFrom(BuiltNativeProgram builtNativeProgram) => builtNativeProgram.Path.ChangeExtension("pdb");
    }
}
