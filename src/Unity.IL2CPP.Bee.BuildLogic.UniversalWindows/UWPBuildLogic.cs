/*
 * Configures IL2CPP native builds for the Universal Windows Platform on top of the MSVC-based
 * build logic. Each override calls its base first, then adds platform-specific libraries, linker
 * flags, include directories, deployable files or an app manifest. These additions are gated to
 * this platform by ForMyPlatform and, for most of them, to Windows executables by
 * IsWindowsExecutable. Toolchain discovery picks the newest installed MSVC that passes a chain of
 * checks, plus a Windows 10 SDK, and honours the two Force properties. When either piece is
 * missing it throws one exception listing every rejection. A pinned variant builds the same
 * UWPToolchain from fixed versions instead.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Bee.Core;
using Bee.NativeProgramSupport;
using Bee.Toolchain.UWP;
using Bee.Toolchain.VisualStudio;
using Bee.Toolchain.VisualStudio.MsvcVersions;
using NiceIO;
using Unity.IL2CPP.Bee.BuildLogic;
using Unity.IL2CPP.Api;

namespace Unity.IL2CPP.Bee.BuildLogic.UniversalWindows
{
    public sealed class UWPBuildLogic : MsvcBasedPlatformBuildLogic
    {
		/// <summary>
		/// Prefix of the exception message thrown by UserAvailableToolchainFor; the
		/// per-installation and SDK reasons are appended after it.
		/// </summary>
		const string SystemRequirements =
            "IL2CPP C++ code builder is unable to build C++ code. In order to build C++ code for UWP, you must have one of these installed:\n" +
            " * Visual Studio 2022 or newer with C++ compilers and Windows 10 (or newer) SDK (recommended)\n" +
            " * Visual Studio 2019 with C++ compilers and Windows 10 (or newer) SDK\n" +
            " * Visual Studio 2017 with C++ compilers and Windows 10 (or newer) SDK\n" +
            " * Visual Studio 2015 with C++ compilers and Windows 10 (or newer) SDK\n\n" +
            "Visual Studio 2017 (or newer) is detected using `vswhere.exe` as well as VSCOMNTOOLS environment variables.\n" +
            "Visual Studio 2015 is detected by looking at \"SOFTWARE\\Microsoft\\VisualStudio\\14.0_Config\\InstallDir\" in the registry as well as VSCOMNTOOLS environment variables.\n" +
            "Windows 10 (or newer) SDK is detected by looking at \"SOFTWARE\\Wow6432Node\\Microsoft\\Microsoft SDKs\\Windows\\v10.0\\InstallationFolder\" in the registry.\n\n";

        /// <summary>
        /// When non-empty this is parsed with Version.Parse, so a malformed string makes toolchain
        /// lookup throw. Installations are then compared with ==, so "17.0" does not equal a
        /// four-part 17.0.0.0.
        /// </summary>
        public string ForceVisualStudioVersion { get; set; }
        /// <summary>
        /// Same rules as ForceVisualStudioVersion, applied to the Windows SDK version: it is
        /// parsed, then matched exactly.
        /// </summary>
        public string ForceTargetSDK { get; set; }

        public override Platform Platform { get; } = new UniversalWindowsPlatform();

        public UWPBuildLogic(EnvironmentData environmentData) : base(environmentData)
        {
        }

        public override void ConfigureReusableNativePrograms(ReusableNativePrograms reusableNativePrograms)
        {
            base.ConfigureReusableNativePrograms(reusableNativePrograms);

            // Adds these three system import libraries to the shared libil2cpp program, but only
            // for this platform and Windows executable configurations.
            reusableNativePrograms.BigLibIL2CPP.Libraries.Add(ForMyPlatform, IsWindowsExecutable,
                new SystemLibrary("Crypt32.lib"),
                new SystemLibrary("Iphlpapi.lib"),
                new SystemLibrary("Shcore.lib")
            );
        }

        public override void ApplySettingsValidForAllPrograms(NativeProgram program)
        {
            base.ApplySettingsValidForAllPrograms(program);

            // In Release code generation only, the linker is told to ignore msvcrt.lib as a
            // default library.
            program.DynamicLinkerSettingsForMsvc().Add(ForMyPlatform,
                c => c.CodeGen == CodeGen.Release,
                l => l.WithNoDefaultLibs("msvcrt.lib")
            );
        }

        /// <summary>
        /// Optional directory whose existence gates both the extra include path and the generated
        /// app manifest.
        /// </summary>
        NPath Il2cppPlatformDirectory => Il2CppDistributionDirectory.Combine("Unity.IL2CPP.WinRT");

        public override BuiltNativeProgram PostProcessBuiltNativeProgram(BuiltNativeProgram builtNativeProgram, ConversionRequest conv, CompilationRequestConfiguration config)
        {
            builtNativeProgram = base.PostProcessBuiltNativeProgram(builtNativeProgram, conv, config);
            // For a DLL, a `with` copy keeps every other property and replaces SupportFiles with
            // the existing ones plus the import library. The import library is deployed under the
            // DLL's base name, so foo.dll ships foo.lib. Other program kinds are returned
            // unchanged.
            if (builtNativeProgram is MsvcDynamicLibrary msvcDynamicLibrary)
            {
                return msvcDynamicLibrary with
                {
                    SupportFiles = new DeployablesCollection<IDeployable>
                    {
                        msvcDynamicLibrary.SupportFiles,
                        new DeployableFile(msvcDynamicLibrary.ImportLibrary.Path, $"{builtNativeProgram.Path.FileNameWithoutExtension}.lib")
                    }
                };
            }

            return builtNativeProgram;
        }

        public override void ConfigureGeneratedCodeProgram(NativeProgram generatedCodeProgram)
        {
            base.ConfigureGeneratedCodeProgram(generatedCodeProgram);

            // Executables link with the console subsystem; this matches the Subsystem written into
            // the manifest below.
            generatedCodeProgram.DynamicLinkerSettingsForMsvc().Add(ForMyPlatform,
                IsWindowsExecutable,
                l => l.WithSubSystemType(SubSystemType.WindowsCui)
            );
            // Checked when the program is configured, so if the directory is absent then, no
            // include path is added.
            if (Il2cppPlatformDirectory.DirectoryExists())
                generatedCodeProgram.IncludeDirectories.Add(ForMyPlatform, IsWindowsExecutable, Il2cppPlatformDirectory);
        }

        public override AppPackage ConfigureAppPackage(AppPackage appPackage, BuildLogic.ConversionResultNativeProgram conv)
        {
            appPackage = base.ConfigureAppPackage(appPackage, conv);

            if (Il2cppPlatformDirectory.DirectoryExists())
            {
                // The first lambda filters configurations; the second produces the deployable
                // lazily for each matching configuration.
                appPackage.RawFiles.Add(
                    c => ForMyPlatform(c.CompilationRequestConfiguration) && IsWindowsExecutable(c.NativeProgramConfiguration),
                    c =>
                    {
                        // ExecutableName follows the generated code program's name, e.g. "Game"
                        // gives "Game.exe", and the architecture comes from that configuration's
                        // toolchain.
                        var uwpSettings = new UWPAppXManifestSettings("IL2CPP.WinRT.Tests")
                        {
                            Publisher = "CN=ExamplePublisher",
                            ExecutableName = $"{conv.GeneratedCode.Name}.exe",
                            ProcessorArchitecture = c.NativeProgramConfiguration.ToolChain.Architecture,
                            Subsystem = SubSystemType.WindowsCui,
                            Logo = "logo.png"
                        };
                        // The manifest files are generated into an artifacts subfolder named after
                        // the generated code program, then deployed with a null second argument.
                        NPath outDir = Backend.Current.ArtifactsPath.Combine(conv.GeneratedCode.Name);
                        var manifests = uwpSettings.Generate(outDir);
                        return new DeployableFile(manifests, null);
                    });
            }

            return appPackage;
        }

        /// <summary>
        /// Installations below the minimum are rejected; those at or above it but below the
        /// recommended version are accepted with a warning.
        /// </summary>
        static readonly Version MsvcMinVersion = new Version(14, 0);   // Visual Studio 2015
        static readonly Version MsvcRecommendedVersion = new Version(17, 0); // Visual Studio 2022

        public override ToolChain UserAvailableToolchainFor(
            Architecture architecture,
            NPath toolChainPath,
            NPath sysRootPath,
            bool targetIsSimulator = false)
        {
            // The toolchain path, sysroot and simulator flag are ignored; discovery depends only
            // on the architecture and the Force properties.
            return UserAvailableToolchainFor(architecture);
        }

        public ToolChain UserAvailableToolchainFor(
            Architecture architecture)
        {
            // The dummy locator answers whether MSVC discovery works on this host at all; if not,
            // the search fails immediately.
            if (!MsvcInstallation.Locator.Dummy.SupportedOnHostPlatform)
                throw new ToolchainNotFoundException("C++ code builder is unable to build C++ code. Universal Windows Platform builds are not supported on this platform.");

            // Sorted newest first and de-duplicated, so the loop below accepts the newest
            // installation that passes every check.
            var installedSdks = MsvcInstallation.Locator.ScanForSystemInstalledSdks(true)
                .OrderByDescending(s => s)
                .Distinct()
                .ToArray();

            Version desiredVisualStudioVersion = null;
            if (!string.IsNullOrEmpty(ForceVisualStudioVersion))
            {
                desiredVisualStudioVersion = Version.Parse(ForceVisualStudioVersion);
            }

            MsvcInstallation toolChainSdk = null;
            var toolchainsErrorMessage = new StringBuilder(SystemRequirements);
            // The header line differs depending on whether a specific version was forced.
            var msvcToolchainErrorMessage = string.IsNullOrEmpty(ForceVisualStudioVersion) ? new StringBuilder("Unable to detect any compatible Visual Studio installation!\n") : new StringBuilder("Unable to detect any compatible Visual Studio installation with specified version of " + ForceVisualStudioVersion + "!\n");
            foreach (var msvcInstallation in installedSdks)
            {
                // Checks run in this order: forced version, minimum version, C++ tools directory,
                // architecture support. Each rejected installation adds exactly one reason line.
                // Example: with "16.0" forced and 17.x and 16.0 installed, 17.x is rejected as a
                // mismatch, then 16.0 goes through the remaining checks.
                if (desiredVisualStudioVersion != null && msvcInstallation.Version != desiredVisualStudioVersion)
                    msvcToolchainErrorMessage.AppendLine($" * Found {msvcInstallation.HumanDescription} installation with exact version {msvcInstallation.Version} which doesn't match the explicitly requested version, {desiredVisualStudioVersion}");
                else if (msvcInstallation.Version < MsvcMinVersion)
                    msvcToolchainErrorMessage.AppendLine($" * Found {msvcInstallation.HumanDescription} installation which doesn't match the minimum requirement of {MsvcInstallation.HumanDescriptionFromVersion(MsvcMinVersion)}");
                else if (!msvcInstallation.VisualStudioDirectory.DirectoryExists())
                    msvcToolchainErrorMessage.AppendLine($" * Found {msvcInstallation.HumanDescription} installation without C++ tool components");
                else if (!msvcInstallation.IsArchitectureSupported(architecture))
                    msvcToolchainErrorMessage.AppendLine($" * Found {msvcInstallation.HumanDescription} installation without support for architecture {architecture.DisplayName}");
                else
                {
                    toolChainSdk = msvcInstallation;
                    break;
                }
            }

            // The MSVC reasons are only kept on failure. Throwing waits until the SDK search is
            // done, so one exception can report both problems.
            if (toolChainSdk == null)
            {
                toolchainsErrorMessage.Append(msvcToolchainErrorMessage);
                toolchainsErrorMessage.AppendLine();
            }

            Windows10Sdk windows10SdkInstallation = null;
            if (string.IsNullOrEmpty(ForceTargetSDK))
            {
                // Takes the locator's first SDK as-is; no sorting is applied here, unlike the MSVC
                // list.
                windows10SdkInstallation = Windows10Sdk.Locator.SystemInstalledSdks.FirstOrDefault();
                if (windows10SdkInstallation == null)
                {
                    toolchainsErrorMessage.AppendLine("Windows 10 (or newer) SDK is not installed. You can install from here: https://developer.microsoft.com/en-us/windows/downloads/windows-10-sdk/");
                    toolchainsErrorMessage.AppendLine();
                }
            }
            else
            {
                Version desiredVersion = Version.Parse(ForceTargetSDK);
                // Requires an exact Version match against the parsed ForceTargetSDK.
                windows10SdkInstallation = Windows10Sdk.Locator.SystemInstalledSdks.FirstOrDefault((Windows10Sdk sdk) => sdk.Version == desiredVersion);
                if (windows10SdkInstallation == null)
                {
                    toolchainsErrorMessage.AppendLine($"Specified Windows 10 (or newer) SDK with version {ForceTargetSDK} is not installed. You can install from here: https://developer.microsoft.com/en-us/windows/downloads/windows-10-sdk/");
                    toolchainsErrorMessage.AppendLine();
                }
            }

            if (toolChainSdk == null || windows10SdkInstallation == null)
            {
                throw new ToolchainNotFoundException(toolchainsErrorMessage.ToString()); 
            }

            // Only prints a warning to the console; the build continues with the older
            // installation.
            if (toolChainSdk.Version < MsvcRecommendedVersion)
            {
                Console.WriteLine($"warning: You are currently using {toolChainSdk.HumanDescription} to compile and link C++ code. It is recommended that you upgrade to {MsvcInstallation.HumanDescriptionFromVersion(MsvcRecommendedVersion)} for better performance.");
            }

            // The chosen MSVC installation, Windows SDK and architecture are combined into one SDK
            // object for the toolchain.
            return new UWPToolchain(new UWPSdk(toolChainSdk, windows10SdkInstallation, architecture));
        }

        /// <summary>
        /// No discovery here: fixed MSVC 16.0 with tools 14.28.29333 and Windows SDK 10.0.19041 are
        /// assumed under il2cpp_deps. Whether those directories exist is not checked.
        /// </summary>
        public override ToolChain PinnedToolchainFor(Architecture architecture, NPath il2cpp_deps) => new UWPToolchain(
            new UWPSdk(
                MsvcInstallation.From(new Version(16, 0, 0, 0),
                    new Version(14, 28, 29333, 0),
                    $"{il2cpp_deps}/vs2019-toolchain"),
                new Windows10Sdk(new Version(10, 0, 19041, 0), $"{il2cpp_deps}/win10sdk"),
                architecture));

        /// <summary>
        /// Baselib is linked as a DLL registered without an import library, plus baselib.dll.lib
        /// added as a separate static library entry.
        /// </summary>
        protected override PrecompiledLibrary[] GetBaseLibLibrariesForBaselibDirPath(NPath baseLibDir, NativeProgramConfiguration config)
            => new PrecompiledLibrary[]
                {
                    new MsvcDynamicLibrary(
                        path: $"{baseLibDir}/baselib.dll",
                        importLibrary: null),
                    new StaticLibrary($"{baseLibDir}/baselib.dll.lib")
                };
    }
}
