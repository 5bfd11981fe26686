/*
 * Configures IL2CPP native builds that target the Mac. It adds system frameworks, a prebuilt
 * benchmark library and a platform-specific debugger source to shared programs, and puts clang
 * sanitizer flags and benchmark include paths on every program. Generated code gets per-file
 * precompiled headers chosen by file extension. A toolchain comes either from the user's installed
 * Xcode and macOS SDK, checked against minimum versions that depend on the target architecture, or
 * from a pinned Xcode and SDK under the deps directory. For symbol files it registers a dsymutil
 * action and returns the path of the DWARF file inside the resulting .dSYM bundle.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Bee.Core;
using Bee.NativeProgramSupport;
using Bee.Toolchain.LLVM;
using Bee.Toolchain.MacOS;
using Bee.Toolchain.Xcode;
using NiceIO;
using Unity.IL2CPP.Api;
using Unity.IL2CPP.Bee.BuildLogic;

namespace Unity.IL2CPP.Bee.BuildLogic.MacOSX
{
public class MacOSXBuildLogic : ClangBasedPlatformBuildLogic
{
    /// <summary>
    /// Both the benchmark static library and its include directory come from this path, and each is
    /// added only when the GoogleBenchmark setting is on.
    /// </summary>
    NPath GoogleBenchmarkDirectory => EnvironmentData.Il2CppDepsDirectory + "/google-benchmark-mac-x64";

    public override global::Bee.Core.Platform Platform => global::Bee.Core.Platform.Mac;

    public override void ConfigureReusableNativePrograms(ReusableNativePrograms reusableNativePrograms)
    {
        // Extend certain programs with regards to the platform we're building for
        foreach (var program in new []{ reusableNativePrograms.BigLibIL2CPP, reusableNativePrograms.TinyLibIL2CPP })
        {
            // These frameworks are linked into both the big and the tiny libil2cpp variants on
            // every Mac build, with no further condition.
            program.Libraries.Add(ForMyPlatform, new global::Bee.Toolchain.Xcode.SystemFramework("Foundation"),
                new global::Bee.Toolchain.Xcode.SystemFramework("Security"),
                new global::Bee.Toolchain.Xcode.SystemFramework("CoreFoundation"));
            // The condition lambda keeps libbenchmark.a off the link line unless the conversion
            // settings ask for GoogleBenchmark.
            program.Libraries.Add(ForMyPlatform, c => c.SettingsForConversionAndCompilation.GoogleBenchmark, new StaticLibrary(GoogleBenchmarkDirectory + "/lib/libbenchmark.a"));
        }

        // The mach support source is compiled only when the toolchain architecture is x64, so
        // arm64 builds of the debugger do not get this file from here.
        reusableNativePrograms.MonoRuntimeDebugger.Sources.Add(ForMyPlatform, npc => npc.ToolChain.Architecture.IsX64, MonoSourcesDirectory + "/utils/mach-support-amd64.c");
        
        reusableNativePrograms.MonoEgLibRuntimeDebugger.Libraries.Add(ForMyPlatform, new SystemLibrary("iconv"));
    }

    public MacOSXBuildLogic(Unity.IL2CPP.Api.EnvironmentData data) : base(data)
    {
    }

    /// <summary>
    /// Acts as the condition for the sanitizer block below, so that block runs only for the ASan,
    /// UBSan and TSan configurations.
    /// </summary>
    public Func<CompilationRequestConfiguration, bool> IsSanitizerEnabled =>
        settings => settings.CompilationSettings.Configuration == BuildConfiguration.ASan ||
                    settings.CompilationSettings.Configuration == BuildConfiguration.UBSan ||
                    settings.CompilationSettings.Configuration == BuildConfiguration.TSan;

    public override void ApplySettingsValidForAllPrograms(NativeProgram program)
    {
        base.ApplySettingsValidForAllPrograms(program);

        program.CompilerSettingsForClang().Add(ForMyPlatform, IsSanitizerEnabled, (config, compiler) =>
        {
            // Every sanitizer configuration stops at the first reported error, before the
            // per-sanitizer flags are added.
            compiler = compiler.WithSanitizerAbortOnFirstError(true);
            switch (config.CompilationSettings.Configuration)
            {
                case BuildConfiguration.TSan:
                    return compiler.WithSanitizers(Sanitizer.Thread);
                case BuildConfiguration.ASan:
                    // ASan also defines IL2CPP_SANITIZE_ADDRESS=1 so that compiled code can tell
                    // it is built with address sanitizing.
                    return compiler.WithSanitizers(Sanitizer.Address).WithDefines("IL2CPP_SANITIZE_ADDRESS=1");
                case BuildConfiguration.UBSan:
                    // UBSan turns on undefined-behaviour checks and then switches off five of its
                    // sub-checks with explicit -fno-sanitize flags.
                    return compiler.WithSanitizers(Sanitizer.Undefined).WithCustomFlags("-fno-sanitize=function",
                        "-fno-sanitize=vptr",
                        "-fno-sanitize=float-cast-overflow",
                        "-fno-sanitize=null",
                        "-fno-sanitize=alignment");
                // The IsSanitizerEnabled condition filters out other configurations first, so this
                // branch only hands back the abort-on-first-error settings.
                default:
                    return compiler;
            }
        });
        
        
        // Adds the benchmark headers that go with the libbenchmark.a linked in
        // ConfigureReusableNativePrograms, under the same GoogleBenchmark condition.
        program.CompilerSettings().Add(ForMyPlatform, c => c.SettingsForConversionAndCompilation.GoogleBenchmark, c => c.WithIncludeDirectories(GoogleBenchmarkDirectory + "/include"));
    }

    public override void ConfigureGeneratedCodeProgram(NativeProgram generatedCodeProgram)
    {
        var sources = new CollectionWithConditions<NPath, NativeProgramConfiguration>();
        // The program's sources are copied into a local collection and then split by extension.
        generatedCodeProgram.Sources.CopyTo(sources);

        // Only .c and .cpp files get a precompiled header, so headers or files with other
        // extensions are left out of both lists.
        var cFiles = sources.ForAny().Where(f => f.HasExtension(".c")).ToArray();
        var cppFiles = sources.ForAny().Where(f => f.HasExtension(".cpp")).ToArray();

        // IfBigLibIl2Cpp and IfTinyLibIl2Cpp decide which libil2cpp directory supplies the
        // headers: C files get pch-c.h and C++ files get pch-cpp.hpp.
        generatedCodeProgram.PerFilePchs.Add(ForMyPlatform, IfBigLibIl2Cpp, $"{BigLibIl2CppDirectory}/pch/pch-c.h", cFiles);
        generatedCodeProgram.PerFilePchs.Add(ForMyPlatform, IfBigLibIl2Cpp, $"{BigLibIl2CppDirectory}/pch/pch-cpp.hpp", cppFiles);

        generatedCodeProgram.PerFilePchs.Add(ForMyPlatform, IfTinyLibIl2Cpp, $"{TinyLibIl2CppDirectory}/pch/pch-c.h", cFiles);
        generatedCodeProgram.PerFilePchs.Add(ForMyPlatform, IfTinyLibIl2Cpp, $"{TinyLibIl2CppDirectory}/pch/pch-cpp.hpp", cppFiles);
    }

    protected override NPath SymbolFileForUsymFrom(BuiltNativeProgram builtNativeProgram)
    {
        var executablePath = builtNativeProgram.Path;
        var dSYMDir = executablePath.ChangeExtension(".dSYM");
        // For an executable at build/Game this gives
        // build/Game.dSYM/Contents/Resources/DWARF/Game; for libfoo.dylib the bundle is
        // libfoo.dSYM.
        var symbolFile = dSYMDir.Combine("Contents/Resources/DWARF/" + executablePath.FileName);

        // The DWARF file is declared as the output and the executable as the input, so the backend
        // runs dsymutil after linking and before anything that reads the returned path.
        Backend.Current.AddAction("DsymUtil",
            new[] {symbolFile},
            new[] {executablePath},
            "dsymutil",
            new[]
            {
                executablePath.InQuotes(SlashMode.Forward),
                "-o", dSYMDir.InQuotes(SlashMode.Forward)
            });
        return symbolFile;
    }

    private static string SystemRequirementsFor(Version xcodeMinVersion, Version platformSdkMinVersion, Architecture architecture)
    {
        var message = "IL2CPP C++ code builder is unable to build C++ code. In order to build C++ code for Mac, you must have Xcode installed.\n";
        // arm64 targets are shown as Apple Silicon and other architectures by their display name.
        message += $"Building for {(architecture.IsArm64 ? "Apple Silicon" : architecture.DisplayName)} requires Xcode {xcodeMinVersion} and Mac {platformSdkMinVersion} SDK.\n\n" + 
                   "Xcode needs to be installed in the /Applications directory and have a name matching Xcode*.app. Or be selected using xcode-select.\n" + 
                   "It's also possible to use /Library/Developer/CommandLineTools if those match the listed requirements.\n\n" + 
                   "More information and installation instructions can be found here:\n" + 
                   "https://developer.apple.com/support/xcode/\n\n" + 
                   "Specific Xcode versions can be downloaded here:\n" + 
                   "https://developer.apple.com/download/more/\n\n";

        return message;
    }

    public override ToolChain UserAvailableToolchainFor(Architecture architecture,
        NPath toolChainPath,
        NPath sysRootPath,
        bool targetIsSimulator = false)
    {
        // Fails at once when the Mac SDK locator reports that the host cannot build for the Mac at
        // all.
        if (!MacSdk.LocatorFor(architecture).Dummy.SupportedOnHostPlatform)
            throw new ToolchainNotFoundException(
                "C++ code builder is unable to build C++ code. Mac builds are not supported on this platform.");

        // arm64 needs Xcode 12.2 and the 11.0 SDK, and every other architecture needs Xcode 9.4
        // and the 10.12 SDK.
        var xcodeMinVersion = architecture.IsArm64 ? new Version(12, 2) : new Version(9, 4);
        var platformSdkMinVersion = architecture.IsArm64 ? new Version(11, 0) : new Version(10, 12);

        var errors = new StringBuilder(SystemRequirementsFor(xcodeMinVersion, platformSdkMinVersion, architecture));

        // The user default is put ahead of the system installs, so it wins whenever it meets the
        // minimum. Nulls are dropped and duplicates collapsed, so each install is listed once in
        // any error.
        var candidateInstalls = XcodeInstallation.Locator.SystemInstalledSdks.Prepend(XcodeInstallation.Locator.UserDefault)
            .Where(s => s != null)
            .Distinct()
            .ToArray();

        var xcodeInstall = candidateInstalls
            .FirstOrDefault(s => s.Version >= xcodeMinVersion);

        // When no Xcode qualifies, the error lists every version that was found, each below the
        // required minimum.
        if (xcodeInstall == null)
        {
            errors.AppendLine("Unable to detect any compatible Xcode installation!");
            foreach (var install in candidateInstalls)
            {
                errors.AppendLine($" * Found Xcode {install.Version} installation which doesn't match the minimum requirement of {xcodeMinVersion}");
            }

            errors.AppendLine();

            throw new ToolchainNotFoundException(errors.ToString());
        }
        
        var sdkIdentifier = XcodePlatformSdk.Identifier.MacOSX;
        var sdkLocator = XcodePlatformSdk.LocatorFor(sdkIdentifier);
        // The SDK is looked for first inside the chosen Xcode. Only if none there is new enough
        // are the system-wide and default SDKs searched, in the same order of preference.
        var sdk = sdkLocator.ScanForSystemInstalledSdks(xcodeInstall).FirstOrDefault(s => s.Version >= platformSdkMinVersion);

        if (sdk == null)
        {
            var candidates = sdkLocator.SystemInstalledSdks.Prepend(sdkLocator.UserDefault)
                .Where(s => s != null)
                .Distinct()
                .ToArray();

            sdk = candidates
                .FirstOrDefault(s => s.Version >= platformSdkMinVersion);

            if (sdk == null)
            {
                // The thrown message keeps the requirements text from SystemRequirementsFor at its
                // start.
                errors.AppendLine($"Unable to detect any compatible {sdkIdentifier} SDK!");
                foreach (var install in candidates)
                {
                    errors.AppendLine($" * Found {sdkIdentifier} {install.Version} SDK which doesn't match the minimum requirement of {platformSdkMinVersion}");
                }

                errors.AppendLine();

                throw new ToolchainNotFoundException(errors.ToString());
            }
        }

        var macSdk = new MacSdk(xcodeInstall, sdk, architecture);
        // ToString(2) turns the SDK minimum into "11.0" or "10.12", which is also used as the
        // minimum OS version.
        return new MacIl2CppToolchain(macSdk, platformSdkMinVersion.ToString(2));
    }

    public override ToolChain PinnedToolchainFor(Architecture architecture, NPath il2cpp_deps)
    {
        // The pinned toolchain uses fixed Xcode and SDK paths under il2cpp_deps and the "10.12"
        // minimum OS version for every architecture, with no version checks.
        return new MacIl2CppToolchain(new MacSdk(XcodeInstallationLocator.SystemInstallationFromPath($"{il2cpp_deps}/ios-tvos-toolchain/Xcode.app"),
            XcodePlatformSdk.LocatorFor(XcodePlatformSdk.Identifier.MacOSX).SystemInstallationFromPath($"{il2cpp_deps}/mac-toolchain-11_1/MacOSX11.1.sdk"), architecture), "10.12");
    }

    CLikeCompilerSettings Customize(CLikeCompilerSettings c)
    {
        return c.WithIncludeDirectories(GoogleBenchmarkDirectory.Combine("include"));
    }

    /// <summary>
    /// Differs from the base Mac toolchain only in the caching mode it reports.
    /// </summary>
    class MacIl2CppToolchain : MacToolchain
    {
        public MacIl2CppToolchain(MacSdk sdk, string minOSVersion = null, StdLib stdlib = StdLib.NotSpecified) : base(sdk, minOSVersion, stdlib)
        {
        }

        public override CachingMode CachingMode => CachingMode.MakeNonRepositoryDirectoryContentHaveTimestampBasedDigest;
    }
}
}
