/*
 * Supplies the Windows Desktop parts of the shared MSVC-based IL2CPP build logic: which system and
 * benchmark libraries are linked, which precompiled headers generated code uses, and how an MSVC
 * installation plus a Windows 10 SDK is found or pinned. Each configuration override calls its
 * base first and then adds items under the ForMyPlatform condition. Toolchain lookup either
 * returns a WindowsToolchain or throws with a message that lists the requirements and why each
 * found installation was rejected. The baselib and symbol overrides map build outputs to a
 * .dll/.lib pair and to the .pdb beside a binary.
 */
using System;
using System.Linq;
using System.Text;
using Bee.NativeProgramSupport;
using Bee.Toolchain.VisualStudio;
using Bee.Toolchain.VisualStudio.MsvcVersions;
using Bee.Toolchain.Windows;
using NiceIO;
using Unity.IL2CPP.Api;
using Unity.IL2CPP.Bee.BuildLogic;
using Bee.Core;
using Unity.IL2CPP.Bee.BuildLogic.WindowsDesktop;

namespace Unity.IL2CPP.Bee.BuildLogic.WindowsDesktop
{
    public sealed class WindowsDesktopBuildLogic : MsvcBasedPlatformBuildLogic
    {
#pragma warning disable 0162
        /// <summary>
        /// Opening text of the error thrown when no usable toolchain is found; the lookup appends
        /// its findings after it.
        /// </summary>
        const string SystemRequirements = "IL2CPP C++ code builder is unable to build C++ code. " +
                                          "In order to build C++ code for Windows Desktop, you must have one of these installed:\n" +
                                          " * Visual Studio 2022 or newer with C++ compilers and Windows 10 (or newer) SDK (recommended)\n" +
                                          " * Visual Studio 2019 with C++ compilers and Windows 10 (or newer) SDK\n" +
                                          " * Visual Studio 2017 with C++ compilers and Windows 10 (or newer) SDK\n" +
                                          " * Visual Studio 2015 with C++ compilers and Windows 10 (or newer) SDK\n" +
                                          "\n" +
                                          "Visual Studio 2017 (or newer) is detected using `vswhere.exe` as well as VSCOMNTOOLS environment variables.\n" +
                                          "Visual Studio 2015 is detected by looking at \"SOFTWARE\\Microsoft\\VisualStudio\\14.0_Config\\InstallDir\" in the registry as well as VSCOMNTOOLS environment variables.\n" +
                                          "Windows 10 (or newer) SDK is detected by looking at \"SOFTWARE\\Wow6432Node\\Microsoft\\Microsoft SDKs\\Windows\\v10.0\\InstallationFolder\" in the registry.\n" +
                                          "\n";
        /// <summary>
        /// Installations older than 14.0 are rejected; those from 14.0 up to but below 17.0 are
        /// accepted but trigger the console warning near the end of the lookup.
        /// </summary>
        static readonly Version MsvcMinVersion = new Version(14, 0);
        static readonly Version MsvcRecommendedVersion = new Version(17, 0);

        public override Platform Platform { get { return Platform.Windows; } }

        private NPath GoogleBenchmarkDirectory => EnvironmentData.Il2CppDepsDirectory.Combine("google-benchmark-win-x64");
#pragma warning restore 0162

        public WindowsDesktopBuildLogic(EnvironmentData environmentData) : base(environmentData)
        {
        }

        public override void ConfigureReusableNativePrograms(ReusableNativePrograms reusableNativePrograms)
        {
            base.ConfigureReusableNativePrograms(reusableNativePrograms);
            // The big and tiny libil2cpp variants receive the same list of Windows import
            // libraries.
            foreach (var rnp in new[] {reusableNativePrograms.BigLibIL2CPP, reusableNativePrograms.TinyLibIL2CPP})
            {
                rnp.Libraries.Add(ForMyPlatform,
                    new SystemLibrary("kernel32.lib"),
                    new SystemLibrary("user32.lib"),
                    new SystemLibrary("advapi32.lib"),
                    new SystemLibrary("ole32.lib"),
                    new SystemLibrary("oleaut32.lib"),
                    new SystemLibrary("Shell32.lib"),
                    new SystemLibrary("Crypt32.lib"),
                    new SystemLibrary("psapi.lib"),
                    new SystemLibrary("version.lib"),
                    new SystemLibrary("MsWSock.lib"),
                    new SystemLibrary("ws2_32.lib"),
                    new SystemLibrary("Iphlpapi.lib"),
                    new SystemLibrary("Dbghelp.lib"));

                // Applied only to configurations whose GoogleBenchmark setting is true;
                // shlwapi.lib is linked together with the benchmark static library.
                rnp.Libraries.Add(ForMyPlatform, c => c.SettingsForConversionAndCompilation.GoogleBenchmark,
                    new StaticLibrary($"{GoogleBenchmarkDirectory}/lib/Release/benchmark.lib"),
                    new SystemLibrary("shlwapi.lib")
                );
            }
        }

        public override void ApplySettingsValidForAllPrograms(NativeProgram program)
        {
            base.ApplySettingsValidForAllPrograms(program);

            // Uses the same GoogleBenchmark condition as the conditional link step, so the headers
            // are only added when the library is linked as well.
            program.CompilerSettingsForMsvc().Customize.Add(ForMyPlatform, 
                c => c.SettingsForConversionAndCompilation.GoogleBenchmark, c => c.WithIncludeDirectories($"{GoogleBenchmarkDirectory}/include"));

            //add new case if you add a library that needs to be linked only into one program.
            switch (program.Name)
            {
                // Both test targets fall through to the same case and get the COM-related
                // libraries.
                case "libil2cpp-pinvoke-test-target":
                case "libil2cpp-com-test-target":
                    program.Libraries.Add(ForMyPlatform,
                    new SystemLibrary("ole32.lib"),
                    new SystemLibrary("oleaut32.lib"));
                    break;
            }

            // Checked separately from the switch, so this name gets shell32.lib in addition to
            // anything added above.
            if (program.Name == "il2cppLoadUnloadTest")
            {
                program.Libraries.Add(ForMyPlatform,
                    new SystemLibrary("shell32.lib"));
            }
        }
        
        public override void ConfigureGeneratedCodeProgram(NativeProgram generatedCodeProgram)
        {
            base.ConfigureGeneratedCodeProgram(generatedCodeProgram);
            var sources = new CollectionWithConditions<NPath, NativeProgramConfiguration>();
            generatedCodeProgram.Sources.CopyTo(sources);
            // The sources are copied into a separate collection so ForAny can list every file
            // regardless of its condition; they are then split by extension, and files that are
            // neither .c nor .cpp get no precompiled header.
            var cSources = sources.ForAny().Where(f => f.HasExtension(".c")).ToArray();
            var cppSources = sources.ForAny().Where(f => f.HasExtension(".cpp")).ToArray();

            // The IfBigLibIl2Cpp and IfTinyLibIl2Cpp conditions choose per configuration which
            // libil2cpp directory's C and C++ headers apply.
            generatedCodeProgram.PerFilePchs.Add(ForMyPlatform, IfBigLibIl2Cpp, $"{BigLibIl2CppDirectory}/pch/pch-c.h", cSources);
            generatedCodeProgram.PerFilePchs.Add(ForMyPlatform, IfBigLibIl2Cpp, $"{BigLibIl2CppDirectory}/pch/pch-cpp.hpp", cppSources);
            generatedCodeProgram.PerFilePchs.Add(ForMyPlatform, IfTinyLibIl2Cpp, $"{TinyLibIl2CppDirectory}/pch/pch-c.h", cSources);
            generatedCodeProgram.PerFilePchs.Add(ForMyPlatform, IfTinyLibIl2Cpp, $"{TinyLibIl2CppDirectory}/pch/pch-cpp.hpp", cppSources);
        }
        
        public override ToolChain UserAvailableToolchainFor(Architecture architecture, NPath toolChainPath, NPath sysRootPath, bool targetIsSimulator = false)
        {
            // Fails early on hosts where an MSVC installation cannot be located at all.
            if (!MsvcInstallation.Locator.Dummy.SupportedOnHostPlatform)
                throw new ToolchainNotFoundException("C++ code builder is unable to build C++ code. Windows Desktop builds are not supported on this platform.");
            var sb = new StringBuilder(SystemRequirements);
            // The user default is placed before the system installations, which are sorted newest
            // first; null entries are dropped and Distinct removes the default if the scan also
            // found it, so the search below prefers the user default and then the newest version.
            var systemInstalledMsvcs = MsvcInstallation.Locator.ScanForSystemInstalledSdks().OrderByDescending(s => s)
                .Prepend(MsvcInstallation.Locator.UserDefault)
                .Where(s => s != null)
                .Distinct()
                .ToArray();

            var msvc = systemInstalledMsvcs
                .FirstOrDefault(s => s.IsArchitectureSupported(architecture) && s.Version >= MsvcMinVersion);
            if (msvc == null)
            {
                sb.AppendLine("Unable to detect any compatible Visual Studio installation!");
                // Each rejected installation gets at most one reason, tested in order: version,
                // missing Visual Studio directory, then architecture. For example, a 12.0
                // installation is reported only as too old even if it also lacks the architecture;
                // one passing all three tests adds no line.
                foreach (var msvcInstallation in systemInstalledMsvcs)
                {
                    if (msvcInstallation.Version < MsvcMinVersion)
                        sb.AppendLine($" * Found {msvcInstallation.HumanDescription} installation which doesn't match the minimum requirement of {MsvcInstallation.HumanDescriptionFromVersion(MsvcMinVersion)}");
                    else if (!msvcInstallation.VisualStudioDirectory.DirectoryExists())
                        sb.AppendLine($" * Found {msvcInstallation.HumanDescription} installation without C++ tool components");
                    else if (!msvcInstallation.IsArchitectureSupported(architecture))
                        sb.AppendLine($" * Found {msvcInstallation.HumanDescription} installation without support for architecture {architecture.DisplayName}");
                }
                sb.AppendLine();
            }

            // An explicit user default SDK wins; otherwise the first system-installed SDK is used.
            var sdk = Windows10Sdk.Locator.UserDefault ?? Windows10Sdk.Locator.SystemInstalledSdks.FirstOrDefault();
            if (sdk == null)
            {
                sb.AppendLine(
                    $"Windows 10 (or newer) SDK is not installed. You can install from here: https://developer.microsoft.com/en-us/windows/downloads/windows-10-sdk/");
                sb.AppendLine();
            }
            // Both the MSVC and SDK checks run before throwing, so one message reports every
            // missing piece at once.
            if (msvc == null || sdk == null)
                throw new ToolchainNotFoundException(sb.ToString());

            // For example, a selected version of 16.0 prints this warning but the build still goes
            // ahead with it.
            if (msvc.Version < MsvcRecommendedVersion)
                Console.WriteLine("warning: You are currently using " + msvc.HumanDescription +  " to compile and link C++ code. It is recommended that you upgrade to " + MsvcInstallation.HumanDescriptionFromVersion(MsvcRecommendedVersion) + " for better performance.");
            
            return new WindowsToolchain(new WindowsSdk(msvc, sdk, architecture));
        }

        public override ToolChain PinnedToolchainFor(Architecture architecture, NPath il2cpp_deps)
        {
            // Builds a fixed VS2019-era toolchain and Windows 10 SDK from folders under
            // il2cpp_deps, without scanning the host as the other lookup does.
            var msvc = MsvcInstallation.From(new Version(16, 0, 0, 0), new Version(14, 28, 29333, 0), $"{il2cpp_deps}/vs2019-toolchain");
            var sdk = new Windows10Sdk(new Version(10, 0, 19041, 0), $"{il2cpp_deps}/win10sdk");
            return new WindowsToolchain(new WindowsSdk(msvc, sdk, architecture));
        }

        protected override PrecompiledLibrary[] GetBaseLibLibrariesForBaselibDirPath(NPath baseLibDir, NativeProgramConfiguration config)
        {
            // Baselib is consumed as a dynamic library, with its import library linked so calls
            // resolve to baselib.dll.
            return new PrecompiledLibrary[]
            {
                new MsvcDynamicLibrary($"{baseLibDir}/baselib.dll"),
                new StaticLibrary($"{baseLibDir}/baselib.dll.lib")
            };
        }

        protected override NPath SymbolFileForUsymFrom(BuiltNativeProgram builtNativeProgram)
        {
            // The symbol file sits beside the built binary with only the extension changed, e.g.
            // Game.exe maps to Game.pdb.
            return builtNativeProgram.Path.ChangeExtension("pdb");
        }
    }
}
