/*
 * Supplies the macOS build settings for IL2CPP native programs. It adds system frameworks and
 * libraries to the runtime programs, turns on clang sanitizers for sanitizer build configurations,
 * and assigns per-file precompiled headers to generated C and C++ sources. It also finds a
 * compatible Xcode and macOS SDK to create the toolchain. After a build, it can chain a dsymutil
 * step with a usym-generation step that reads the DWARF file the first step writes. Each
 * registration is made under ForMyPlatform plus an optional per-configuration condition.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using NiceIO;
using Bee.Core;
using Bee.NativeProgramSupport;
using Bee.Toolchain.LLVM;
using Bee.Toolchain.MacOS;
using Bee.Toolchain.Xcode;
using Unity.IL2CPP.Api;
using Bee.Tools;
using static Bee.Core.GlobalArgumentParser;
using static Bee.Core.Backend;

namespace Unity.IL2CPP.Bee.BuildLogic.MacOSX
{
    public class MacOSXBuildLogic : ClangBasedPlatformBuildLogic
    {
        /// <summary>
        /// The Google Benchmark headers and static library both come from this directory, and only
        /// when the GoogleBenchmark setting is on.
        /// </summary>
        private NPath GoogleBenchmarkDirectory => EnvironmentData.Il2CppDepsDirectory.Combine("google-benchmark-mac-x64");

        public override Platform Platform => Platform.Mac;

        public override void ConfigureReusableNativePrograms(ReusableNativePrograms reusableNativePrograms)
        {
            // Both runtime variants get the same frameworks and benchmark library, so the loop
            // keeps them in sync.
            foreach (var program in new[] { reusableNativePrograms.BigLibIL2CPP, reusableNativePrograms.TinyLibIL2CPP })
            {
                program.Libraries.Add(ForMyPlatform, new SystemFramework("Foundation"));
                program.Libraries.Add(ForMyPlatform, new SystemFramework("Security"));
                program.Libraries.Add(ForMyPlatform, new SystemFramework("CoreFoundation"));

                // The condition is checked per configuration, so libbenchmark.a is linked only
                // when the setting is on.
                program.Libraries.Add(ForMyPlatform, c => c.SettingsForConversionAndCompilation.GoogleBenchmark, new StaticLibrary($"{GoogleBenchmarkDirectory}/lib/libbenchmark.a"));
            }

            // Only x64 toolchains compile mach-support-amd64.c into the debugger runtime; arm64
            // builds leave it out.
            reusableNativePrograms.MonoRuntimeDebugger.Sources.Add(ForMyPlatform, (npc => npc.ToolChain.Architecture.IsX64), $"{MonoSourcesDirectory}/utils/mach-support-amd64.c");
            reusableNativePrograms.MonoEgLibRuntimeDebugger.Libraries.Add(ForMyPlatform, new SystemLibrary("iconv"));
        }

        public MacOSXBuildLogic(EnvironmentData data) : base(data)
        {
        }

        /// <summary>
        /// True only for the AddressSanitizer, UndefinedBehaviorSanitizer and ThreadSanitizer
        /// configurations. It is the condition for the clang settings lambda below.
        /// </summary>
        public Func<CompilationRequestConfiguration, bool> IsSanitizerEnabled
            => settings => settings.CompilationSettings.Configuration == BuildConfiguration.AddressSanitizer ||
            settings.CompilationSettings.Configuration == BuildConfiguration.UndefinedBehaviorSanitizer ||
            settings.CompilationSettings.Configuration == BuildConfiguration.ThreadSanitizer;

        public override void ApplySettingsValidForAllPrograms(NativeProgram program)
        {
            base.ApplySettingsValidForAllPrograms(program);

            program.CompilerSettingsForClang().Add(ForMyPlatform, IsSanitizerEnabled, (config, compiler) =>
            {
                // Abort-on-first-error is set for every sanitizer configuration before the switch
                // adds the specific sanitizer.
                compiler = compiler.WithSanitizerAbortOnFirstError(true);

                switch (config.CompilationSettings.Configuration)
                {
                    case BuildConfiguration.AddressSanitizer:
                        // The define lets the C++ sources detect an address-sanitized build at
                        // compile time.
                        return compiler.WithSanitizers(Sanitizer.Address)
                        .WithDefines("IL2CPP_SANITIZE_ADDRESS=1");

                    case BuildConfiguration.UndefinedBehaviorSanitizer:
                        return compiler.WithSanitizers(Sanitizer.Undefined)

                        // Do not run the following undefined behaviour sanitizers:
                        // function: Indirect call to mismatching function - reinterpret_cast'ing between function types.
                        // See also https://sourceware.org/bugzilla/show_bug.cgi?id=21834
                        // vptr: These cause some unit test failures. One is with structs in the unit test file with no functions (undefined behavior).
                        // float-cast-overflow: Maybe not needed, was added when debugging a unit test issue.
                        // null: Stack track can have nulls, such as in Il2CppCodeRegistration
                        // alignment: Bindings tests do some unaligned intentionally
                        .WithCustomFlags("-fno-sanitize=function", "-fno-sanitize=vptr", "-fno-sanitize=float-cast-overflow", "-fno-sanitize=null", "-fno-sanitize=alignment");

                    case BuildConfiguration.ThreadSanitizer:
                        return compiler.WithSanitizers(Sanitizer.Thread);
                }

                // Returns the compiler with only the abort flag. Each configuration that passes
                // IsSanitizerEnabled matches one of the three cases above, so this line is reached
                // only if the predicate and the switch drift apart.
                return compiler;
            });

            // Added through the general compiler settings rather than the clang-only ones. The
            // header path matches the library linked in ConfigureReusableNativePrograms.
            program.CompilerSettings().Add(ForMyPlatform, c => c.SettingsForConversionAndCompilation.GoogleBenchmark, c => c.WithIncludeDirectories(GoogleBenchmarkDirectory.Combine("include")));
        }

        public override void ConfigureGeneratedCodeProgram(NativeProgram generatedCodeProgram)
        {
            // Copying into a condition-keyed collection lets ForAny list every source file,
            // whatever condition it was added under.
            var sourcesPerCondition = new CollectionWithConditions<NPath, NativeProgramConfiguration>();
            generatedCodeProgram.Sources.CopyTo(sourcesPerCondition);

            // Files are split by extension, so "a.c" gets pch-c.h and "a.cpp" gets pch-cpp.hpp.
            // Sources with any other extension get no precompiled header.
            var cFiles = sourcesPerCondition.ForAny().Where(f => f.HasExtension(".c")).ToArray();
            var cppFiles = sourcesPerCondition.ForAny().Where(f => f.HasExtension(".cpp")).ToArray();

            // IfBigLibIl2Cpp and IfTinyLibIl2Cpp choose which runtime's pch directory applies, so
            // each variant compiles against its own headers.
            generatedCodeProgram.PerFilePchs.Add(ForMyPlatform, IfBigLibIl2Cpp, $"{BigLibIl2CppDirectory}/pch/pch-c.h", cFiles);
            generatedCodeProgram.PerFilePchs.Add(ForMyPlatform, IfBigLibIl2Cpp, $"{BigLibIl2CppDirectory}/pch/pch-cpp.hpp", cppFiles);

            generatedCodeProgram.PerFilePchs.Add(ForMyPlatform, IfTinyLibIl2Cpp, $"{TinyLibIl2CppDirectory}/pch/pch-c.h", cFiles);
            generatedCodeProgram.PerFilePchs.Add(ForMyPlatform, IfTinyLibIl2Cpp, $"{TinyLibIl2CppDirectory}/pch/pch-cpp.hpp", cppFiles);
        }

        /// <summary>
        /// Builds the opening text of the toolchain failure report. arm64 is shown as "Apple
        /// Silicon"; any other architecture uses its DisplayName.
        /// </summary>
        private static string SystemRequirementsFor(Version xcodeMinVersion, Version platformSdkMinVersion, Architecture architecture)
        {
            var archString = architecture.IsArm64 ? "Apple Silicon" : architecture.DisplayName;

            return "IL2CPP C++ code builder is unable to build C++ code. In order to build C++ code for Mac, you must have Xcode installed.\n" +
              $"Building for {archString} requires Xcode {xcodeMinVersion} and Mac {platformSdkMinVersion} SDK.\n" +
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

        public override ToolChain UserAvailableToolchainFor(Architecture architecture, NPath toolChainPath, NPath sysRootPath)
        {
            // Unsupported hosts fail at once, before any Xcode or SDK scanning.
            if (!MacSdk.LocatorFor(architecture).Dummy.SupportedOnHostPlatform)
            {
                throw new ToolchainNotFoundException($"C++ code builder is unable to build C++ code. Mac builds are not supported on this platform.");
            }

            // For arm64 this requires Xcode 12.2 and SDK 11.0; for every other architecture it
            // requires Xcode 9.4 and SDK 10.12.
            var xcodeMinVersion = architecture.IsArm64 ? new Version(12, 2) : new Version(9, 4);
            var platformSdkMinVersion = architecture.IsArm64 ? new Version(11, 0) : new Version(10, 12); // macOS 11.0 (Big Sur) is the minimum for Apple Silicon;

            // The requirement text is written up front, and each failure path adds its own
            // findings before throwing.
            var failureReport = new StringBuilder(SystemRequirementsFor(xcodeMinVersion, platformSdkMinVersion, architecture));

            // The user default goes first, so the selected Xcode wins if it meets the minimum.
            // Nulls are dropped, and Distinct keeps the same installation from appearing twice in
            // the report.
            var xcodeInstallations = XcodeInstallation.Locator.SystemInstalledSdks.Prepend(XcodeInstallation.Locator.UserDefault).Where(s => s != null).Distinct().ToArray();
            // Takes the first qualifying installation in list order, not the highest version.
            var xcode = xcodeInstallations.FirstOrDefault(s => s.Version >= xcodeMinVersion);

            if (xcode == null)
            {
                failureReport.AppendLine("Unable to detect any compatible Xcode installation!");
                foreach (var installation in xcodeInstallations)
                {
                    failureReport.AppendLine($" * Found Xcode {installation.Version} installation which doesn't match the minimum requirement of {xcodeMinVersion}");
                }

                failureReport.AppendLine();

                throw new ToolchainNotFoundException(failureReport.ToString());
            }

            const XcodePlatformSdk.Identifier requiredPlatformSdkType = XcodePlatformSdk.Identifier.MacOSX;
            var platformSdkLocator = XcodePlatformSdk.LocatorFor(requiredPlatformSdkType);
            // Looks first for a qualifying SDK inside the chosen Xcode.
            var platformSdk = platformSdkLocator.ScanForSystemInstalledSdks(xcode).FirstOrDefault(s => s.Version >= platformSdkMinVersion);

            if (platformSdk == null)
            {
                // The fallback accepts any system-installed or user-default macOS SDK, even one
                // outside the chosen Xcode.
                var platformSdks = platformSdkLocator.SystemInstalledSdks.Prepend(platformSdkLocator.UserDefault).Where(s => s != null).Distinct().ToArray();

                platformSdk = platformSdks.FirstOrDefault(s => s.Version >= platformSdkMinVersion);

                if (platformSdk == null)
                {
                    failureReport.AppendLine($"Unable to detect any compatible {requiredPlatformSdkType} SDK!");
                    foreach (var sdk in platformSdks)
                    {
                        failureReport.AppendLine($" * Found {requiredPlatformSdkType} {sdk.Version} SDK which doesn't match the minimum requirement of {platformSdkMinVersion}");
                    }

                    failureReport.AppendLine();

                    throw new ToolchainNotFoundException(failureReport.ToString());
                }
            }

            // The deployment target is the minimum SDK version with two components, for example
            // "10.12" or "11.0".
            return new MacToolchain(new MacSdk(xcode, platformSdk, architecture), platformSdkMinVersion.ToString(2), StdLib.Cpp03);
        }

        public override BuiltNativeProgram PostProcessBuiltNativeProgram(BuiltNativeProgram builtNativeProgram, ConversionRequest conv, CompilationRequestConfiguration config)
        {
            // When GenerateUsymFile is off, the built program is returned unchanged and no extra
            // actions are added.
            if (config.SettingsForConversionAndCompilation.GenerateUsymFile)
            {
                var builtFile = builtNativeProgram.Path;

                var generatedCppFolder = conv.Generatedcppdir.ToNPath();

                // For a built file "libfoo.dylib", this gives "libfoo.dSYM" and a DWARF file at
                // "libfoo.dSYM/Contents/Resources/DWARF/libfoo.dylib".
                var symbolsFile = builtFile.ChangeExtension(".dSYM");
                var dwarf = symbolsFile.Combine($"Contents/Resources/DWARF/{builtFile.FileName}");

                // The DWARF file is the declared target, which lets the backend place this action
                // before any action that takes that file as input.
                Backend.Current.AddAction(
                    actionName: "DsymUtil",
                    targetFiles: new[] { dwarf },
                    inputs: new[] { builtFile },
                    executableStringFor: "dsymutil",
                    commandLineArguments: new[] { CommandQuoting.ShellQuote(builtFile), "-o", CommandQuoting.ShellQuote(symbolsFile) }
                );

                // The helper receives the DWARF path that dsymutil writes, together with the
                // generated C++ folder.
                var usymtoolHelper = new UsymtoolHelper(EnvironmentData, config.SettingsForConversionAndCompilation, builtFile, dwarf, generatedCppFolder);
                Backend.Current.AddAction(
                    actionName: "GenerateUsymfile",
                    targetFiles: usymtoolHelper.Outputs,
                    inputs: usymtoolHelper.Inputs,
                    executableStringFor: CommandQuoting.ShellQuote(usymtoolHelper.Path),
                    commandLineArguments: usymtoolHelper.Args
                );

                // Only the usym file is added as a deployable; the dSYM bundle is not.
                builtNativeProgram = builtNativeProgram.WithDeployables(new[] { new DeployableFile(usymtoolHelper.UsymfilePath) });
            }

            return builtNativeProgram;
        }
    }
}
