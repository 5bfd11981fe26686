using System;
using System.Linq;
using System.Text.Json.Nodes;
using Bee.Core;
using Unity.IL2CPP.Bee.BuildLogic;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Tests in one collection never run in parallel, which matters because these tests set
    /// process-wide environment variables.
    /// </summary>
    [Collection(nameof(BuildProgramWorkspace))]
    public sealed class AndroidWebGLEmbeddedLinuxTests : IDisposable
    {
        /// <summary>
        /// The NDK keeps its compilers under a folder named for the host, so every expected NDK
        /// path is built from this one.
        /// </summary>
        static readonly string NdkPrebuilt = $"ndk/toolchains/llvm/prebuilt/{HostPlatform.Pick("linux-x86_64", "darwin-x86_64", "windows-x86_64")}";

        readonly BuildProgramWorkspace _workspace = new BuildProgramWorkspace();

        public AndroidWebGLEmbeddedLinuxTests()
        {
            // an NDK r23b, and the pinned embedded Linux toolchain and arm64 SDK
            _workspace.Write("ndk/source.properties", "Pkg.Desc = Android NDK\nPkg.Revision = 23.1.7779620\n");
            // An empty clang++ under this host's prebuilt folder is enough for the NDK to count as
            // usable here. The host-unsupported failure case writes source.properties alone.
            _workspace.Write($"{NdkPrebuilt}/bin/clang++", "");
            // This is the pinned toolchain and arm64 sysroot, used when a request gives no
            // toolchain path.
            _workspace.Write("il2cpp_deps/llvm-linux-x64/bin/clang++", "");
            _workspace.Write("il2cpp_deps/aarch64-embed-linux-sdk/aarch64-embedded-linux-gnu/sysroot/usr/lib/libc.so", "");
        }

        public void Dispose() => _workspace.Dispose();

        static JsonObject Input(string platform, string architecture, string outputPath, string toolChainPath)
        {
            var input = BuildProgramWorkspace.Input("ConvertAndCompileThroughNativeProgram");
            var request = input["CompilationRequest"];
            request["Platform"] = platform;
            request["Architecture"] = architecture;
            request["Outputpath"] = outputPath;
            request["ToolChainPath"] = toolChainPath;
            // A null path selects the pinned il2cpp_deps toolchains, and any path turns them off.
            request["UseDependenciesToolChain"] = toolChainPath == null;
            return input;
        }

        [Theory]
        [InlineData("arm64", "aarch64-linux-android22")]
        [InlineData("armv7", "armv7a-linux-androideabi22")]
        public void Android_CompilesForTheNdkAndSplitsOutTheSymbols(string architecture, string target)
        {
            // Workspace files appear with a leading ../ in requests and command lines, so ndk/ is
            // requested as ../ndk.
            var graph = _workspace.Run(Input("Android", architecture, "out/Game/libGame.so", "../ndk"));

            var compiles = graph.All($"C_Android_{architecture}");
            // A compile node's last input is its source file, so the node is picked by that input.
            var generatedCode = compiles.Single(c => c.Inputs.Last() == "../generated/Game.cpp").CommandLine;
            Assert.StartsWith($"\"../{NdkPrebuilt}/bin/clang++\" --target={target} ", generatedCode);
            Assert.Contains($" -Os -fexceptions -fno-rtti --sysroot=\"../{NdkPrebuilt}/sysroot\" ", generatedCode);
            Assert.EndsWith(" -include \"../il2cpp/libil2cpp/pch/pch-cpp.hpp\"", generatedCode);
            // armv7 builds in arm mode, all but the krait signal handler
            Assert.Equal(architecture == "armv7", compiles.Single(c => c.Inputs.Last().EndsWith("/krait_signal_handler.c")).CommandLine.Contains(" -mthumb "));
            Assert.Equal(architecture == "armv7", compiles.Single(c => c.Inputs.Last().EndsWith("/gc.c")).CommandLine.Contains(" -marm "));

            // Several shared libraries are linked per architecture (il2cpp.so, bdwgc.so and
            // zlib.so as well), so this link is picked by its output.
            var link = graph.All($"Link_Android_{architecture}").Single(l => l.Outputs.Single().EndsWith("/libGame.so"));
            var linked = link.Outputs.Single();
            Assert.Contains(" -Wl,--export-dynamic -Wl,--wrap,sigaction -shared ", link.CommandLine);
            Assert.EndsWith($" -llog --sysroot=\"../{NdkPrebuilt}/sysroot\" -Wl,-z,noexecstack", link.CommandLine);
            // baselib is linked into il2cpp.so, not into the game library.
            Assert.Contains($" \"../il2cpp/build/baselib/release_android_{architecture}/baselib.a\" ", graph.Producing(link.Inputs.Single(i => i.EndsWith("/il2cpp.so"))).CommandLine);

            // the linked library is copied to .dbg.so, stripped, and its debug symbols split out to .sym.so, which the
            // stripped one links to
            var debug = graph.All("CopyFiles").Single(c => c.Inputs.Single() == linked).Outputs.Single();
            // Every step after the copy works in the directory of the .dbg.so. For example,
            // "a/b/libGame.dbg.so" gives "a/b".
            var directory = debug[..debug.LastIndexOf('/')];
            Assert.Equal($"{directory}/libGame.dbg.so", debug);
            var objcopy = $"\"../{NdkPrebuilt}/bin/llvm-objcopy\"";
            Assert.Equal($"{objcopy} --strip-all \"{debug}\" \"{directory}/stripped/libGame.so\"", graph.Single("ObjCopy").CommandLine);
            Assert.Equal($"{objcopy} --only-keep-debug \"{debug}\" \"{directory}/libGame.sym.so\" --remove-section=.debug_*", graph.Producing($"{directory}/libGame.sym.so").CommandLine);
            // The final libGame.so there is the stripped copy plus a debuglink to the .sym.so, so
            // it depends on both earlier objcopy steps.
            Assert.Equal($"{objcopy} \"{directory}/stripped/libGame.so\" \"{directory}/libGame.so\" --add-gnu-debuglink=\"{directory}/libGame.sym.so\"", graph.Producing($"{directory}/libGame.so").CommandLine);
            // The requested output is copied from that final file, not from the raw link output.
            Assert.Equal(new[] { $"{directory}/libGame.so" }, graph.Producing("out/Game/libGame.so").Inputs);
            // The order of this list is asserted too. The .dbg.so and .sym.so are delivered next
            // to the library.
            Assert.Equal(new[] { "../generated/Game.cpp", "out/Game/libGame.so", "out/Game/libGame.dbg.so", "out/Game/libGame.sym.so", "out/Game/il2cpp.so", "out/Game/bdwgc.so", "out/Game/zlib.so", "out/Game/Data/Metadata/global-metadata.dat" },
                graph.Aliases["FinalProgram"]);
        }

        [Fact]
        public void Android_UsesTheRequestedNdkBeforeTheUserDefault()
        {
            _workspace.Write("user-ndk/source.properties", "Pkg.Revision = 25.2.9519653");
            _workspace.Write($"user-{NdkPrebuilt}/bin/clang++", "");
            // This points the user default at an r25 NDK that also has a compiler for this host,
            // so only the request can decide which NDK wins.
            Environment.SetEnvironmentVariable("ANDROID_NDK_ROOT", System.IO.Path.Combine(_workspace.Root, "user-ndk"));
            try
            {
                var graph = _workspace.Run(Input("Android", "arm64", "out/Game/libGame.so", "../ndk"));

                Assert.All(graph.All("C_Android_arm64"), c => Assert.StartsWith($"\"../{NdkPrebuilt}/bin/clang++\" ", c.CommandLine));
            }
            finally
            {
                // This is cleared in finally so that a failing assert can't leave it set for later
                // tests.
                Environment.SetEnvironmentVariable("ANDROID_NDK_ROOT", null);
            }
        }

        [Theory]
        [InlineData("out/Game/Game.html", "Game.html")]
        [InlineData("out/Game/Game", "Game.js")]
        public void WebGL_LinksEverythingStaticallyIntoTheOutputFormat(string outputPath, string fileName)
        {
            // A null toolchain path means the pinned emscripten from il2cpp_deps.
            var graph = _workspace.Run(Input("WebGL", "EmscriptenJavaScript", outputPath, null));

            var emscripten = "\"../il2cpp_deps/emscripten-linux-x64/emscripten/";
            Assert.All(graph.All("C_WebGL_wasm"), c => Assert.StartsWith(emscripten + "em++\" -c ", c.CommandLine));
            var link = graph.Single("Link_WebGL_wasm");
            Assert.StartsWith(emscripten + "em++\" -o ", link.CommandLine);
            Assert.EndsWith($"/{fileName}", link.Outputs.Single());
            // Everything is linked statically: besides object files, the link takes only these
            // four archives, in this order.
            Assert.Equal(new[] { "il2cpp.a", "bdwgc.a", "zlib.a", "baselib.a" }, link.Inputs.Where(i => !i.EndsWith(".o")).Select(i => i[(i.LastIndexOf('/') + 1)..]));
            Assert.EndsWith(" \"../il2cpp/build/baselib/release_webgl_wasm/baselib.a\"", link.CommandLine);
            Assert.All(graph.All("Lib_WebGL_wasm"), l => Assert.StartsWith(emscripten + "emar\" rcs ", l.CommandLine));
            // With static linking, FinalProgram holds only the output and the metadata, with no
            // libraries.
            Assert.Equal(new[] { "../generated/Game.cpp", $"out/Game/{fileName}", "out/Game/Data/Metadata/global-metadata.dat" }, graph.Aliases["FinalProgram"]);
        }

        [Theory]
        [InlineData("x64", "../toolchain", "../sdk/x86_64-embedded-linux-gnu/sysroot", "x86_64-embedded-linux-gnu", "-DTARGET_AMD64 ", " -m64")]
        [InlineData("arm64", null, "../il2cpp_deps/aarch64-embed-linux-sdk/aarch64-embedded-linux-gnu/sysroot", "aarch64-embedded-linux-gnu", "-DTARGET_ARM64 ", "")]
        public void EmbeddedLinux_CompilesWithItsDefinesForTheSysroot(string architecture, string toolChainPath, string sysroot, string target, string define, string flags)
        {
            var input = Input("EmbeddedLinux", architecture, "out/Game/Game", toolChainPath);
            // Only the explicit-toolchain row passes a sysroot. The pinned arm64 row relies on the
            // SDK written in the constructor, and the failure test shows the same ../toolchain
            // rejected without a sysroot.
            input["CompilationRequest"]["SysrootPath"] = toolChainPath == null ? null : sysroot;

            var graph = _workspace.Run(input);

            var clang = $"\"{toolChainPath ?? "../il2cpp_deps/llvm-linux-x64"}/bin/clang++\" --target={target} ";
            // LastOrDefault is used because some nodes have no inputs.
            var runtime = graph.Nodes.Single(n => n.Inputs.LastOrDefault() == "../il2cpp/libil2cpp/vm/Runtime.cpp").CommandLine;
            Assert.StartsWith(clang + "-funwind-tables -c ", runtime);
            Assert.Contains($" --sysroot=\"{sysroot}\" ", runtime);
            Assert.Contains(" -D_GNU_SOURCE -DLINUX -D__STDC_FORMAT_MACROS -D__linux__ " + define, runtime);
            // Only x64 appends -m64.
            Assert.EndsWith("/EmbeddedLinux/Include\"" + flags, runtime);

            // out/Game/Game is a copy, so the link is the node producing its single input.
            var executable = graph.Producing(graph.Producing("out/Game/Game").Inputs.Single()).CommandLine;
            Assert.StartsWith(clang + "-o ", executable);
            Assert.Contains($" --sysroot=\"{sysroot}\" -Wl,--export-dynamic", executable);
            var libIl2Cpp = graph.All($"Link_EmbeddedLinux_{architecture}").Single(l => l.Outputs.Single().EndsWith("/il2cpp.so")).CommandLine;
            Assert.Contains($" -ldl -lpthread \"../il2cpp/build/baselib/release_embeddedlinux_{architecture}/baselib.a\" ", libIl2Cpp);
        }

        [Theory]
        [InlineData("Android", "arm64", "../no-ndk", typeof(ToolchainNotFoundException), "Unable to detect any compatible Android NDK installation!")]
        [InlineData("Android", "arm64", "../no-ndk-for-this-host", typeof(ToolchainNotFoundException), "Found Android NDK installation at \"../no-ndk-for-this-host\" but building is not supported on this host")]
        [InlineData("WebGL", "arm64", "../toolchain", typeof(ArgumentException), "Unsupported architecture arm64")]
        [InlineData("EmbeddedLinux", "x64", "../toolchain", typeof(ToolchainNotFoundException), "Unable to find an EmbeddedLinux sdk or toolchain")]
        public void ConvertAndCompile_FailsSayingWhatIsMissing(string platform, string architecture, string toolChainPath, Type exceptionType, string message)
        {
            // This is an NDK folder with source.properties but no compilers for this host.
            _workspace.Write("no-ndk-for-this-host/source.properties", "Pkg.Revision = 23.1.7779620");

            // The expected type varies per row, so any exception is caught here and its exact type
            // is checked afterwards.
            var exception = Assert.ThrowsAny<Exception>(() => _workspace.Run(Input(platform, architecture, "out/Game/Game", toolChainPath)));

            Assert.IsType(exceptionType, exception);
            Assert.Contains(message, exception.Message);
        }
    }
}
