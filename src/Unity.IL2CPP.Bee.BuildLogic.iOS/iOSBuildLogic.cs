/*
 * Supplies the iOS-specific IL2CPP build settings on top of the shared Clang logic: it adds
 * frameworks, libraries, sources and compiler flags to the reusable and generated native programs,
 * and it sets the test bundle identifier. It also picks the toolchain. Either it uses explicit
 * paths, a pinned toolchain under the deps directory, or a scan of installed Xcode and SDK
 * versions, which throws a ToolchainNotFoundException with a diagnostic report when nothing meets
 * the minimums. Symbol files for usym are produced by a dsymutil action that this class registers
 * on the current backend.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Unity.IL2CPP.Bee.BuildLogic;
using Bee.Core;
using Bee.NativeProgramSupport;
using Bee.Toolchain.IOS;
using Bee.Toolchain.Xcode;
using NiceIO;
using Bee.Tools;
using Unity.IL2CPP.Api;
using Bee.Toolchain.LLVM;
using Bee.Toolchain.GNU;

namespace Unity.IL2CPP.Bee.BuildLogic.iOS
{
    public class iOSBuildLogic : ClangBasedPlatformBuildLogic
    {
        /// <summary>
        /// Recomputed on each access from the deps directory; the include path and the static
        /// library path below both derive from it.
        /// </summary>
        private NPath GoogleBenchmarkDirectory => EnvironmentData.Il2CppDepsDirectory.Combine("google-benchmark-mac-x64");

        public override Platform Platform => new IosPlatform();

        public iOSBuildLogic(EnvironmentData data) : base(data)
        {
        }

        public override void ConfigureReusableNativePrograms(ReusableNativePrograms reusableNativePrograms)
        {
            // The same platform libraries go onto both the big and the tiny libil2cpp programs.
            foreach (var reusableNativeProgram in new[] { reusableNativePrograms.BigLibIL2CPP, reusableNativePrograms.TinyLibIL2CPP })
            {
                reusableNativeProgram.Libraries.Add(ForMyPlatform, new List<ILibrary>()
                {
                    new SystemFramework("Foundation")
                });

                // The benchmark archive is linked only when the conversion settings enable
                // GoogleBenchmark, which matches the include directory added in
                // ApplySettingsValidForAllPrograms.
                reusableNativeProgram.Libraries.Add(ForMyPlatform, c => c.SettingsForConversionAndCompilation.GoogleBenchmark, new List<ILibrary>
                {
                    new StaticLibrary($"{GoogleBenchmarkDirectory}/lib/libbenchmark.a")
                });
            }

            // The mach support source for amd64 is compiled into the debugger runtime only when
            // the toolchain architecture is x64.
            reusableNativePrograms.MonoRuntimeDebugger.Sources.Add(ForMyPlatform,
                npc => npc.ToolChain.Architecture.IsX64,
                new NPath[]
                {
                    MonoSourcesDirectory.Combine("utils/mach-support-amd64.c")
                });

            reusableNativePrograms.MonoEgLibRuntimeDebugger.Libraries.Add(ForMyPlatform, new[]
            {
                new SystemLibrary("iconv")
            });
        }

        public override void ApplySettingsValidForAllPrograms(NativeProgram program)
        {
            base.ApplySettingsValidForAllPrograms(program);

            // Runs only when IsSanitizerEnabled holds, so abort-on-first-error is set for every
            // sanitizer configuration before the switch adds the sanitizer itself.
            program.CompilerSettingsForClang().Add(ForMyPlatform, IsSanitizerEnabled, (config, compiler) =>
            {
                compiler = compiler.WithSanitizerAbortOnFirstError(true);
                switch (config.CompilationSettings.Configuration)
                {
                    case BuildConfiguration.TSan:
                        return compiler.WithSanitizers(Sanitizer.Thread);
                    case BuildConfiguration.ASan:
                        return compiler
                            .WithSanitizers(Sanitizer.Address)
                            .WithDefines("IL2CPP_SANITIZE_ADDRESS=1");
                    case BuildConfiguration.UBSan:
                        // UBSan runs with the function, vptr, float-cast-overflow, null and
                        // alignment checks switched off; all other undefined-behaviour checks stay
                        // on.
                        return compiler
                            .WithSanitizers(Sanitizer.Undefined)
                            .WithCustomFlags("-fno-sanitize=function",
                                "-fno-sanitize=vptr",
                                "-fno-sanitize=float-cast-overflow",
                                "-fno-sanitize=null",
                                "-fno-sanitize=alignment");
                    // Reached only if an override of IsSanitizerEnabled admits another
                    // configuration; such a build then gets abort-on-first-error with no
                    // sanitizer.
                    default:
                        return compiler;
                }
            });

            program.CompilerSettings()
                .Add(ForMyPlatform, c => c.SettingsForConversionAndCompilation.GoogleBenchmark,
                    c => c.WithIncludeDirectories(GoogleBenchmarkDirectory.Combine("include")));

            // This predicate and the next one are complementary on CodeGen, so each program gets
            // exactly one of them: Debug builds embed full bitcode and every other codegen embeds
            // only the bitcode marker.
            program.CompilerSettingsForClang()
                .Add(
                    c => ForMyPlatform(c) && c.CodeGen == CodeGen.Debug,
                    c => c.WithEmbedBitcode(true));

            program.CompilerSettingsForClang()
                .Add(
                    c => ForMyPlatform(c) && c.CodeGen != CodeGen.Debug,
                    c => c.WithCustomFlags("-fembed-bitcode-marker"));

            // Link-time optimization is forced off for every program on this platform, whatever
            // the base class set.
            program.CompilerSettingsForClang()
                .Add(
                    ForMyPlatform,
                    c => c.WithLinkTimeOptimization(false));
        }

        public override void ConfigureGeneratedCodeProgram(NativeProgram generatedCodeProgram)
        {
            // These apply only to test packages, where the app needs UIKit and Foundation to host
            // the stub entry point.
            generatedCodeProgram.Libraries.Add(
                ForTestPackageOnMyPlatform,
                new List<ILibrary>
                    {
                        new SystemFramework("UIKit"),
                        new SystemFramework("Foundation")
                    });
            // MainStub.mm supplies main, and the IL2CPP_CUSTOM_NATIVE_ENTRYPOINT define added next
            // goes with it under the same filter.
            generatedCodeProgram.Sources.Add(ForTestPackageOnMyPlatform, Il2CppDistributionDirectory.Combine("Platforms/IOS/TestEntryPoint/MainStub.mm"));
            generatedCodeProgram.Defines.Add(ForTestPackageOnMyPlatform, new List<string>
                {
                    "IL2CPP_CUSTOM_NATIVE_ENTRYPOINT",
                });
        }

        public override AppPackage ConfigureAppPackage(AppPackage appPackage, BuildLogic.ConversionResultNativeProgram conv)
        {
            // The environment variable replaces the default only when it is set; `??` catches only
            // null, so an empty value is used as it is.
            var testBundleId = Environment.GetEnvironmentVariable("UNITY_IL2CPP_INTEGRATION_TESTS_BUNDLE_ID") ?? "com.unity.IL2CPPTest";
            appPackage.ManifestSettings.Add(ForTestPackageOnMyPlatform,
                s =>
                {
                    // The `with` expression copies the settings record and changes only
                    // BundleIdentifier; it needs the incoming settings to be the Apple plist
                    // record type.
                    return ((AppleDeviceAppPListManifestSettings)s) with
                    {
                        BundleIdentifier = testBundleId,
                    };
                });
            return appPackage;
        }

        /// <summary>
        /// Virtual so that subclasses can change which configurations count as sanitizer builds;
        /// the base answer is true exactly for ASan, TSan and UBSan.
        /// </summary>
        public virtual Func<CompilationRequestConfiguration, bool> IsSanitizerEnabled => settings =>
            settings.CompilationSettings.Configuration == BuildConfiguration.ASan ||
            settings.CompilationSettings.Configuration == BuildConfiguration.TSan ||
            settings.CompilationSettings.Configuration == BuildConfiguration.UBSan;

        /// <summary>
        /// Builds the heading of the missing-toolchain report; arm64 is shown as "Apple Silicon"
        /// and any other architecture by its display name. The trailing blank line separates it
        /// from the lines appended after it.
        /// </summary>
        protected static string SystemRequirementsFor(Version xcodeMinVersion, Version platformSdkMinVersion, Architecture architecture)
        {
            return "IL2CPP C++ code builder is unable to build C++ code. In order to build C++ code for Mac, you must have Xcode installed.\n" +
                $"Building for {(architecture.IsArm64 ? "Apple Silicon" : architecture.DisplayName)} requires Xcode {xcodeMinVersion} and Mac {platformSdkMinVersion} SDK.\n" +
                "\n" +
                "Xcode needs to be installed in the /Applications directory and have a name matching Xcode*.app. Or be selected using xcode-select.\n" +
                "It's also possible to use /Library/Developer/CommandLineTools if those match the listed requirements.\n" +
                "\n" +
                "More information and installation instructions can be found here:\n" +
                "https://developer.apple.com/support/xcode/\n" +
                "\n" +
                "Specific Xcode versions can be downloaded here:\n" +
                "https://developer.apple.com/download/more/\n" +
                "\n";
        }

        public override ToolChain UserAvailableToolchainFor(Architecture architecture, NPath toolChainPath, NPath sysRootPath, bool targetIsSimulator = false)
        {
            var xcodeMinVersion = new Version(9, 4);
            var platformSdkMinVersion = new Version(10, 12);
            // Only when both paths are given is detection skipped entirely; if either one is null,
            // the method falls through to host and Xcode detection.
            if (toolChainPath != null && sysRootPath != null)
                return new IOSToolchain(new iOSSdkWithCustomToolchainPath(architecture, toolChainPath, sysRootPath), platformSdkMinVersion.ToString(2));

            if (!IOSSdk.LocatorArm64.Dummy.SupportedOnHostPlatform)
                throw new ToolchainNotFoundException("C++ code builder is unable to build C++ code. iOS builds are not supported on this platform.");

            // x64 is treated as the simulator and selects the simulator SDK; every other
            // architecture selects the device SDK.
            var platformSdkIdentifier = architecture == Architecture.x64 ? XcodePlatformSdk.Identifier.iPhoneSimulator : XcodePlatformSdk.Identifier.iPhoneOS;

            // This call either fills both out values or throws, so the lines after it always see a
            // valid Xcode installation and platform SDK.
            GetCompatibleXcodeInstallation(architecture, xcodeMinVersion, platformSdkMinVersion, platformSdkIdentifier, out var compatibleIOSSdk, out var compatibleXcodeInstallation);

            var sdk = new IOSSdk(compatibleXcodeInstallation, compatibleIOSSdk, architecture);
            return new IOSToolchain(sdk, platformSdkMinVersion.ToString(2));
        }
        protected static void GetCompatibleXcodeInstallation(Architecture architecture, Version xcodeMinVersion, Version platformSdkMinVersion, XcodePlatformSdk.Identifier platformSdkIdentifier, out XcodePlatformSdk compatiblePlatformSdk, out XcodeInstallation compatibleXcodeInstallation)
        {
            var sb = new StringBuilder(SystemRequirementsFor(xcodeMinVersion, platformSdkMinVersion, architecture));
            // The user default is placed first, nulls are dropped and duplicates removed, so the
            // default wins when it qualifies. Example: default 12.0 with installed [12.0, 9.0]
            // gives [12.0, 9.0], and 12.0 is picked against the 9.4 minimum.
            var availableXcodeInstallations = XcodeInstallation.Locator.SystemInstalledSdks.Prepend(XcodeInstallation.Locator.UserDefault).Where(s => s != null).Distinct().ToArray();
            compatibleXcodeInstallation = availableXcodeInstallations.FirstOrDefault(s => s.Version >= xcodeMinVersion);
            // When the Xcode check fails, every installation found is listed with its version
            // under the requirements text, and then the method throws.
            if (compatibleXcodeInstallation == null)
            {
                sb.AppendLine("Unable to detect any compatible Xcode installation!");
                foreach (var installation in availableXcodeInstallations)
                {
                    sb.AppendLine($" * Found Xcode {installation.Version} installation which doesn't match the minimum requirement of {xcodeMinVersion}");
                }
                sb.AppendLine();

                throw new ToolchainNotFoundException(sb.ToString());
            }

            var platformSdkLocator = XcodePlatformSdk.LocatorFor(platformSdkIdentifier);
            // SDKs inside the chosen Xcode are searched first; the system-wide SDK list is scanned
            // only when none of them reaches the minimum.
            compatiblePlatformSdk = platformSdkLocator.ScanForSystemInstalledSdks(compatibleXcodeInstallation).FirstOrDefault(s => s.Version >= platformSdkMinVersion);
            if (compatiblePlatformSdk == null)
            {
                // Same ordering as the Xcode list: the user default first, then installed SDKs,
                // with nulls and duplicates removed.
                var availablePlatformSdks = platformSdkLocator.SystemInstalledSdks.Prepend(platformSdkLocator.UserDefault).Where(s => s != null).Distinct().ToArray();
                compatiblePlatformSdk = availablePlatformSdks.FirstOrDefault(s => s.Version >= platformSdkMinVersion);
                if (compatiblePlatformSdk == null)
                {
                    sb.AppendLine($"Unable to detect any compatible {platformSdkIdentifier} SDK!");
                    foreach (var platformSdk in availablePlatformSdks)
                    {
                        sb.AppendLine($" * Found {platformSdkIdentifier} {platformSdk.Version} SDK which doesn't match the minimum requirement of {platformSdkMinVersion}");
                    }
                    sb.AppendLine();

                    throw new ToolchainNotFoundException(sb.ToString());
                }
            }
        }

        public override ToolChain PinnedToolchainFor(Architecture architecture, NPath il2cpp_deps)
        {
            // No detection happens here; both the Xcode and the SDK are taken from fixed locations
            // under the given deps path, and the toolchain gets the fixed minimum "10.1".
            var platformSdk = XcodePlatformSdk.LocatorFor(XcodePlatformSdk.Identifier.iPhoneOS).SystemInstallationFromPath($"{il2cpp_deps}/ios-tvos-toolchain/Xcode.app/Contents/Developer/Platforms/iPhoneOS.platform/Developer/SDKs/iPhoneOS14.2.sdk");
            var xcodeInstallation = XcodeInstallationLocator.SystemInstallationFromPath($"{il2cpp_deps}/ios-tvos-toolchain/Xcode.app");
            return new IOSToolchain(new IOSSdk(xcodeInstallation, platformSdk, architecture), "10.1");
        }

        protected override NPath SymbolFileForUsymFrom(BuiltNativeProgram builtNativeProgram)
        {
            var executablePath = builtNativeProgram.Path;
            // Example: an executable at build/Game gives build/Game.dSYM, whose DWARF file is
            // build/Game.dSYM/Contents/Resources/DWARF/Game.
            var dSYMDirectory = executablePath.ChangeExtension(".dSYM");
            var dSYMExecutablePath = dSYMDirectory.Combine($"Contents/Resources/DWARF/{executablePath.FileName}");

            // The action is only registered here. The path returned below is that action's target
            // file, so anything that consumes it waits for dsymutil. Unexpected output is allowed,
            // so extra messages from dsymutil on the console do not fail the action.
            Backend.Current.AddAction(
                actionName: "DsymUtil",
                targetFiles: new[] { dSYMExecutablePath },
                inputs: new[] { executablePath },
                executableStringFor: "dsymutil",
                commandLineArguments: new[] { executablePath.InQuotes(), "-o", dSYMDirectory.InQuotes() },
                allowUnexpectedOutput: true
            );
            return dSYMExecutablePath;
        }
    }
}
