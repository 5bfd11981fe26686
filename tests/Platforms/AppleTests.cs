using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Unity.IL2CPP.Bee.BuildLogic;
using Xunit;

namespace Tests
{
    /// <summary>
    /// This is the same collection as the other platform tests, because Input sets DEVELOPER_DIR
    /// for the whole process.
    /// </summary>
    [Collection(nameof(BuildProgramWorkspace))]
    public sealed class AppleTests : IDisposable
    {
        /// <summary>
        /// The pinned iOS/tvOS Xcode also supplies clang++ for MacOSX builds, so deleting it breaks
        /// those, as the last test shows.
        /// </summary>
        const string IosTvosXcode = "il2cpp_deps/ios-tvos-toolchain/Xcode.app";
        const string VisionosXcode = "il2cpp_deps/visionos-toolchain/Xcode.app";

        readonly BuildProgramWorkspace _workspace = new BuildProgramWorkspace();

        public AppleTests()
        {
            // the pinned toolchains
            Xcode(IosTvosXcode, "12.2", "iPhoneOS14.2", "iPhoneSimulator14.2");
            // The pinned macOS SDK sits outside any Xcode, and MacOSX builds use it as the
            // sysroot.
            _workspace.Write("il2cpp_deps/mac-toolchain-11_1/MacOSX11.1.sdk/SDKSettings.json", "{\"Version\":\"11.1\"}");
            Xcode(VisionosXcode, "15.0", "XROS1.0", "XRSimulator1.0");
        }

        public void Dispose()
        {
            // Input may set DEVELOPER_DIR, and clearing it here keeps it from reaching the next
            // test.
            Environment.SetEnvironmentVariable("DEVELOPER_DIR", null);
            _workspace.Dispose();
        }

        // an Xcode installation with platform SDKs named like iPhoneOS14.2
        void Xcode(string path, string version, params string[] sdks)
        {
            _workspace.Write($"{path}/Contents/version.plist", $"<plist><dict><key>CFBundleShortVersionString</key><string>{version}</string></dict></plist>");
            foreach (var sdk in sdks)
            {
                // The platform is the leading run of non-digits and the SDK version is the rest.
                // "iPhoneOS14.2" gives iPhoneOS and 14.2, and "XRSimulator1.0" gives XRSimulator
                // and 1.0.
                var platform = Regex.Match(sdk, @"^\D+").Value;
                _workspace.Write($"{path}/Contents/Developer/Platforms/{platform}.platform/Developer/SDKs/{sdk}.sdk/SDKSettings.json", $"{{\"Version\":\"{sdk.Substring(platform.Length)}\"}}");
            }
        }

        // toolchain: "pinned" (il2cpp_deps), "toolchain|sysroot" paths, or else the Xcode that DEVELOPER_DIR names
        JsonObject Input(string platform, string architecture, string toolchain)
        {
            var input = BuildProgramWorkspace.Input("ConvertAndCompileThroughNativeProgram");
            var request = input["CompilationRequest"].AsObject();
            request["Platform"] = platform;
            request["Architecture"] = architecture;
            // Only the a|b form sets a toolchain path. The other forms rely on
            // UseDependenciesToolChain or on DEVELOPER_DIR.
            request.Remove("ToolChainPath");
            // toolchain must not be null, since Contains would throw on it.
            if (toolchain == "pinned")
                request["UseDependenciesToolChain"] = true;
            else if (toolchain.Contains('|'))
            {
                // Only the first two |-separated parts are used, so "x|y" gives toolchain x and
                // sysroot y.
                request["ToolChainPath"] = toolchain.Split('|')[0];
                request["SysrootPath"] = toolchain.Split('|')[1];
            }
            else
                Environment.SetEnvironmentVariable("DEVELOPER_DIR", Path.Combine(_workspace.Root, toolchain));
            return input;
        }

        /// <summary>
        /// Both helpers throw unless exactly one node matches.
        /// </summary>
        static string CompileOfGeneratedCode(Graph graph, string platformAndArchitecture) =>
            graph.All($"C_{platformAndArchitecture}").Single(c => c.Inputs.Last() == "../generated/Game.cpp").CommandLine;

        static string LinkOf(Graph graph, string platformAndArchitecture, string fileName) =>
            graph.All($"Link_{platformAndArchitecture}").Single(l => l.Outputs.Single().EndsWith("/" + fileName)).CommandLine;

        [Theory]
        [InlineData("x64", "x86_64")]
        [InlineData("arm64", "arm64")]
        public void MacOSX_ConvertAndCompile_LinksTheSystemFrameworksAndMakesTheUsymFileFromTheDsym(string architecture, string targetArchitecture)
        {
            var input = Input("MacOSX", architecture, "pinned");
            // Enabling the debugger together with usym generation is what brings in the dsymutil
            // and usym steps asserted below.
            input["SettingsForConversionAndCompilation"]["EnableDebugger"] = true;
            input["SettingsForConversionAndCompilation"]["GenerateUsymFile"] = true;

            var graph = _workspace.Run(input);

            var generatedCode = CompileOfGeneratedCode(graph, $"MacOSX_{architecture}");
            Assert.StartsWith($"\"../{IosTvosXcode}/Contents/Developer/Toolchains/XcodeDefault.xctoolchain/usr/bin/clang++\" -target {targetArchitecture}-apple-macos10.12 -c ", generatedCode);
            Assert.Contains(" --sysroot=\"../il2cpp_deps/mac-toolchain-11_1/MacOSX11.1.sdk\" ", generatedCode);
            Assert.EndsWith(" -include \"../il2cpp/libil2cpp/pch/pch-cpp.hpp\"", generatedCode);
            // mach-support-amd64.c is compiled only for x64.
            Assert.Equal(architecture == "x64", graph.All($"C_MacOSX_{architecture}").Any(c => c.Inputs.Last().EndsWith("/utils/mach-support-amd64.c")));
            Assert.Contains(" -framework Foundation -framework Security -framework CoreFoundation ", LinkOf(graph, $"MacOSX_{architecture}", "il2cpp.dylib"));
            Assert.Contains(" -liconv ", LinkOf(graph, $"MacOSX_{architecture}", "eglib.dylib"));

            var executable = graph.Producing("out/Game/Game").Inputs.Single();
            var dsymUtil = graph.Single("DsymUtil");
            Assert.Equal($"dsymutil \"{executable}\" -o \"{executable}.dSYM\"", dsymUtil.CommandLine);
            // The dSYM step outputs the DWARF file inside the bundle, and that file is the usym
            // generator's first input.
            Assert.Equal(new[] { $"{executable}.dSYM/Contents/Resources/DWARF/Game" }, dsymUtil.Outputs);
            Assert.Equal(dsymUtil.Outputs.Single(), graph.Single("GenerateUsymfile").Inputs.First());
            Assert.Contains("out/Game/il2cpp.usym", graph.Aliases["FinalProgram"]);
        }

        [Theory]
        [InlineData("UBSan", "undefined")]
        [InlineData("TSan", "thread")]
        [InlineData("ASan", "address")]
        public void MacOSX_SanitizedConfiguration_CompilesWithItsSanitizer(string configuration, string sanitizer)
        {
            var input = Input("MacOSX", "arm64", "pinned");
            input["CompilationRequest"]["Settings"]["Configuration"] = configuration;

            var generatedCode = CompileOfGeneratedCode(_workspace.Run(input), "MacOSX_arm64");

            Assert.Contains($" -fsanitize={sanitizer} -fno-sanitize-recover=all ", generatedCode);
            // Only UBSan turns off this set of checks; TSan and ASan keep them.
            Assert.Equal(configuration == "UBSan", generatedCode.Contains(" -fno-sanitize=function -fno-sanitize=vptr -fno-sanitize=float-cast-overflow -fno-sanitize=null -fno-sanitize=alignment "));
            Assert.Equal(configuration == "ASan", generatedCode.Contains(" -DIL2CPP_SANITIZE_ADDRESS=1 "));
        }

        [Theory]
        [InlineData("arm64", "pinned", "Release", "-target arm64-apple-ios10.1 ", "iPhoneOS14.2", "-fembed-bitcode-marker")]
        [InlineData("x64", IosTvosXcode + "/Contents/Developer", "Debug", "-target x86_64-apple-ios10.12-simulator ", "iPhoneSimulator14.2", "-fembed-bitcode")]
        public void IOS_ConvertAndCompile_BuildsForTheDeviceOrTheSimulator(string architecture, string toolchain, string configuration, string target, string sdk, string bitcode)
        {
            var input = Input("iOS", architecture, toolchain);
            input["CompilationRequest"]["Settings"]["Configuration"] = configuration;

            var graph = _workspace.Run(input);

            var generatedCode = CompileOfGeneratedCode(graph, $"IOS_{architecture}");
            Assert.Contains(target, generatedCode);
            Assert.Contains($"/{sdk}.sdk\" ", generatedCode);
            Assert.EndsWith(" " + bitcode, generatedCode);
            Assert.DoesNotContain("-fsanitize", generatedCode);
            Assert.Contains(" -framework Foundation ", LinkOf(graph, $"IOS_{architecture}", "il2cpp.dylib"));
            Assert.Contains("out/Game/Game", graph.Aliases["FinalProgram"]);
        }

        [Fact]
        public void IOS_BuildPackageForTesting_PackagesTheTestEntryPointInAnAppBundle()
        {
            var input = Input("iOS", "arm64", "pinned");
            input["CompilationRequest"]["Settings"]["BuildPackageForTesting"] = true;

            var graph = _workspace.Run(input);

            var mainStub = graph.All("C_IOS_arm64").Single(c => c.Inputs.Last() == "../il2cpp/Platforms/IOS/TestEntryPoint/MainStub.mm");
            Assert.Contains(" -DIL2CPP_CUSTOM_NATIVE_ENTRYPOINT ", mainStub.CommandLine);
            // When built for testing, the output goes into out/Game.app, and the executable there
            // is a copy of the link output.
            var executable = graph.Producing(graph.Producing("out/Game.app/Game").Inputs.Single());
            Assert.Contains(mainStub.Outputs.Single(), executable.Inputs);
            Assert.Contains(" -framework UIKit -framework Foundation ", executable.CommandLine);
            // The payload is matched literally, including the newline and the four-space indent.
            Assert.Contains("<key>CFBundleIdentifier</key>\n    <string>com.unity.IL2CPPTest</string>", graph.Producing("out/Game.app/Info.plist").WriteTextFilePayload);
            Assert.Contains("out/Game.app/Info.plist", graph.Aliases["FinalProgram"]);
        }

        [Theory]
        [InlineData("tvOS", "../" + IosTvosXcode + "/Contents/Developer/Toolchains/XcodeDefault.xctoolchain|../AppleTVOS14.2.sdk", false, "-target arm64-apple-tvos10.12 -stdlib=libc++ ", "release_tvos_arm64")]
        [InlineData("VisionOS", "pinned", false, "-target arm64-apple-xros1.0 ", "release_visionos_arm64")]
        [InlineData("VisionOS", VisionosXcode, true, "-target arm64-apple-xros1.0-simulator ", "release_visionos_sim_arm64")]
        public void TvOSAndVisionOS_ConvertAndCompile_BuildForTheirTargetWithTheirBaselib(string platform, string toolchain, bool simulator, string target, string baselib)
        {
            var input = Input(platform, "arm64", toolchain);
            // The simulator flag changes both the target suffix and the baselib folder.
            input["CompilationRequest"]["TargetIsSimulator"] = simulator;

            var graph = _workspace.Run(input);

            var generatedCode = CompileOfGeneratedCode(graph, $"{platform}_arm64");
            Assert.Contains(target, generatedCode);
            // Only VisionOS adds -Wno-unused-command-line-argument.
            Assert.Equal(platform == "VisionOS", generatedCode.Contains(" -Wno-unused-command-line-argument"));
            Assert.Contains($" \"../il2cpp/build/baselib/{baselib}/baselib.a\" ", LinkOf(graph, $"{platform}_arm64", "il2cpp.dylib"));
        }

        [Theory]
        [InlineData("x64", null)]
        [InlineData("arm64", " * Found Xcode 12.0 installation which doesn't match the minimum requirement of 12.2")]
        public void MacOSX_TheXcodeThatDeveloperDirNames_MustBeNewEnoughForTheArchitecture(string architecture, string error)
        {
            // This is an Xcode 12.0 with only a macOS SDK. x64 accepts it, while arm64 needs at
            // least 12.2.
            Xcode("Xcode12.app", "12.0", "MacOSX11.0");

            // Record.Exception returns null when nothing is thrown, which is what the x64 row
            // expects.
            var exception = Record.Exception(() => _workspace.Run(Input("MacOSX", architecture, "Xcode12.app")));

            if (error == null)
                Assert.Null(exception);
            else
                Assert.Contains(error, Assert.IsType<ToolchainNotFoundException>(exception).Message);
        }

        [Theory]
        [InlineData("arm64", true, typeof(DirectoryNotFoundException), "No Xcode installation at ../" + IosTvosXcode + ": ../" + IosTvosXcode + "/Contents/version.plist not found")]
        [InlineData("armv7", false, typeof(ArgumentException), "The MacOSX SDK does not build for armv7")]
        public void MacOSX_PinnedToolchain_FailsSayingWhatIsMissing(string architecture, bool withoutXcode, Type exceptionType, string message)
        {
            // This removes the whole pinned Xcode. MacOSX needs its version.plist even though the
            // sysroot lives elsewhere.
            if (withoutXcode)
                Directory.Delete(Path.Combine(_workspace.Root, IosTvosXcode), true);

            var exception = Assert.ThrowsAny<Exception>(() => _workspace.Run(Input("MacOSX", architecture, "pinned")));

            Assert.IsType(exceptionType, exception);
            // Messages here are compared whole, not by substring.
            Assert.Equal(message, exception.Message);
        }
    }
}
