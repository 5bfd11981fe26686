using System;
using System.Linq;
using System.Text.Json.Nodes;
using AlreTro.Api;
using Bee.Core;
using NiceIO;
using Unity.IL2CPP.Api;
using Unity.IL2CPP.Bee.BuildLogic;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Shares the non-parallel collection because NPath's current directory and Bee's backend are
    /// process-wide.
    /// </summary>
    [Collection(nameof(BuildProgramWorkspace))]
    public sealed class BuildProgramTests : IDisposable
    {
        /// <summary>
        /// A fresh temp workspace for each test.
        /// </summary>
        readonly BuildProgramWorkspace _workspace = new BuildProgramWorkspace();

        static JsonObject Input(string mode) => BuildProgramWorkspace.Input(mode);

        public void Dispose() => _workspace.Dispose();

        [Fact]
        public void ConvertOnly_DeclaresIl2CppWithTheRequestsCommandLine()
        {
            var graph = _workspace.Run(Input("OnlyConvert"));

            // Convert-only must declare exactly one node.
            var codeGen = graph.Nodes.Single();
            Assert.Equal("IL2CPP_CodeGen", codeGen.Annotation);
            // Paths are relative to the input folder the build program runs from.
            Assert.Equal("il2cpp --convert-to-cpp --assembly=\"../assemblies/Game.dll\" --generatedcppdir=\"../generated\" --symbols-folder=\"../generated/Symbols\" --data-folder=\"../generated/Data\" --dotnetprofile=unityaot", codeGen.CommandLine);
            Assert.Equal(new[] { "../il2cpp/build/deploy/il2cpp.dll", "../assemblies/Game.dll" }, codeGen.Inputs);
            Assert.Equal(new[] { "../generated", "../generated/Symbols", "../generated/Data" }, codeGen.TargetDirectories);
            // In convert-only the alias holds the generated C++ rather than a program.
            Assert.Equal(new[] { "../generated/Game.cpp" }, graph.Aliases["FinalProgram"]);
        }

        [Fact]
        public void ConvertAndCompileThroughOldBuildCode_DeclaresIl2CppWithTheCompileOptions()
        {
            var input = Input("ConvertAndCompileThroughOldBuildcode");
            input["CompilationRequest"]["Settings"]["CompilerFlags"] = new JsonArray("-g");

            var graph = _workspace.Run(input);

            var codeGenAndCompile = graph.Nodes.Single();
            Assert.Equal("IL2CPP_CodeGenAndCompile", codeGenAndCompile.ActionName);
            Assert.Equal("il2cpp --convert-to-cpp --compile-cpp --assembly=\"../assemblies/Game.dll\" --generatedcppdir=\"../generated\" --platform=Linux --architecture=x64 --outputpath=\"out/Game/Game\" --tool-chain-path=\"../toolchain\" --configuration=Release --compiler-flags=-g --data-folder=\"../generated/metadata\" --dotnetprofile=unityaot", codeGenAndCompile.CommandLine);
            Assert.Equal(new[] { "out/Game/Game" }, codeGenAndCompile.Outputs);
            Assert.Equal(new[] { "../generated", "../generated/metadata", "out/Game" }, codeGenAndCompile.TargetDirectories);
            Assert.Equal(new[] { "out/Game/Game" }, graph.Aliases["FinalProgram"]);
        }

        [Fact]
        public void ConvertAndCompileThroughNativeProgram_ForLinuxX64_CompilesLinksAndPackages()
        {
            var graph = _workspace.Run(Input("ConvertAndCompileThroughNativeProgram"));

            Assert.Single(graph.All("IL2CPP_CodeGen"));
            var compiles = graph.All("C_Linux_x64");
            // The source being compiled is the last input of each compile node.
            Assert.Equal(
                new[] { "../generated/Game.cpp", "../il2cpp/external/bdwgc/extra/gc.c", "../il2cpp/external/bdwgc/extra/krait_signal_handler.c", "../il2cpp/external/zlib/adler32.c", "../il2cpp/libil2cpp/vm/Runtime.cpp" },
                compiles.Select(c => c.Inputs.Last()).Order());
            var generatedCode = compiles.Single(c => c.Inputs.Last() == "../generated/Game.cpp").CommandLine;
            Assert.StartsWith("\"../toolchain/bin/clang++\" -c \"../generated/Game.cpp\"", generatedCode);
            Assert.Contains(" -std=c++14 -fexceptions ", generatedCode);
            Assert.Contains(" -D_GNU_SOURCE -DLINUX -D__STDC_FORMAT_MACROS ", generatedCode);
            Assert.Contains(" -Wno-extern-initializer -Wno-deprecated-declarations", generatedCode);

            // The program in the output folder is a copy; its single input is the link output,
            // whose producer is the link itself.
            var executable = graph.Producing(graph.Producing("out/Game/Game").Inputs.Single());
            var libIl2Cpp = graph.All("Link_Linux_x64").Single(l => l.Outputs.Single().EndsWith("/il2cpp.so"));
            Assert.Contains(libIl2Cpp.Outputs.Single(), executable.Inputs);
            Assert.EndsWith(" -Wl,--export-dynamic", executable.CommandLine);
            Assert.Contains(" -ldl -lpthread \"../il2cpp/build/baselib/release_linux_x64/baselib.a\" ", libIl2Cpp.CommandLine);
            Assert.Equal(new[] { "../generated/Game.cpp", "out/Game/Game", "out/Game/il2cpp.so", "out/Game/bdwgc.so", "out/Game/zlib.so", "out/Game/Data/Metadata/global-metadata.dat" },
                graph.Aliases["FinalProgram"]);
        }

        [Fact]
        public void ConvertAndCompileThroughNativeProgram_LumpsTheRuntimeSourcesUnlessDisabled()
        {
            // An extra libil2cpp source for the lumping to pick up.
            _workspace.Write("il2cpp/libil2cpp/il2cpp-api.cpp", "");
            var input = Input("ConvertAndCompileThroughNativeProgram");
            // A source counts as compiled alone when it is the compile node's only input.
            bool CompiledAlone(Graph graph, string source) => graph.All("C_Linux_x64").Any(c => c.Inputs.SequenceEqual(new[] { source }));

            var lumped = _workspace.Run(input);
            var lumpCompile = lumped.All("C_Linux_x64").Single(c => c.Inputs.Contains("../il2cpp/libil2cpp/il2cpp-api.cpp"));
            var lump = lumpCompile.Inputs.First();
            // The lump file lives under artifacts in a folder of four word characters and has
            // twelve word characters before "0.lump.cpp".
            Assert.Matches(@"^artifacts/\w{4}/\w{12}0\.lump\.cpp$", lump);
            Assert.Contains($" -c \"{lump}\" ", lumpCompile.CommandLine);
            // The lump only #includes each runtime source by absolute path.
            Assert.Equal($"#include \"{System.IO.Path.Combine(_workspace.Root, "il2cpp/libil2cpp/il2cpp-api.cpp")}\"\n", lumped.Producing(lump).WriteTextFilePayload);
            // Generated code and external sources are never lumped.
            Assert.All(new[] { "../generated/Game.cpp", "../il2cpp/external/zlib/adler32.c", "../il2cpp/external/bdwgc/extra/gc.c" }, s => Assert.True(CompiledAlone(lumped, s), s));

            // Reuses the same input; the second run overwrites the graph file of the first.
            input["CompilationRequest"]["DisableRuntimeLumping"] = true;
            var notLumped = _workspace.Run(input);
            Assert.DoesNotContain(notLumped.Nodes, n => n.Outputs.Any(o => o.EndsWith(".lump.cpp")));
            Assert.True(CompiledAlone(notLumped, "../il2cpp/libil2cpp/il2cpp-api.cpp"));
        }

        [Fact]
        public void ConvertAndCompileThroughNativeProgram_WithGenerateUsymFile_PackagesTheUsymFile()
        {
            var input = Input("ConvertAndCompileThroughNativeProgram");
            input["SettingsForConversionAndCompilation"]["GenerateUsymFile"] = true;

            var graph = _workspace.Run(input);

            var executable = graph.Producing("out/Game/Game").Inputs.Single();
            var usym = graph.Single("GenerateUsymfile");
            Assert.Equal(new[] { executable, "../generated/Symbols/LineNumberMappings.json" }, usym.Inputs);
            // The usym tool gets the linked program and the C# line mappings and writes a lite
            // usym.
            Assert.EndsWith($" -localFile {executable} -usymOutputPath {usym.Outputs.Single()} -csLineMapping ../generated/Symbols/LineNumberMappings.json -lite", usym.CommandLine);
            Assert.Equal(usym.Outputs.Single(), graph.Producing("out/Game/il2cpp.usym").Inputs.Single());
            Assert.Contains("out/Game/il2cpp.usym", graph.Aliases["FinalProgram"]);
        }

        [Fact]
        public void CompileOnly_CompilesTheGeneratedCppOnDiskWithoutIl2Cpp()
        {
            var graph = _workspace.Run(Input("OnlyCompileThroughNativeProgram"));

            Assert.DoesNotContain(graph.Nodes, n => n.ActionName.StartsWith("IL2CPP"));
            Assert.Contains(graph.All("C_Linux_x64"), c => c.Inputs.Last() == "../generated/Game.cpp");
            // no data folder given: no metadata in the package
            Assert.Equal(new[] { "out/Game/Game", "out/Game/il2cpp.so", "out/Game/bdwgc.so", "out/Game/zlib.so" }, graph.Aliases["FinalProgram"]);
        }

        [Fact]
        public void SetupLink_DeclaresTheAlreTroActionFromTheLinkRequest()
        {
            // The linker output folder holds Game.dll, which the returned bundle is expected to
            // list.
            _workspace.Write("input/linked/Game.dll", "");
            FilesBundle linked;
            using (NPath.SetCurrentDirectory(_workspace.InputDirectory))
            using (new BuildProgramContext(Array.Empty<string>(), "il2cpp"))
            {
                var environmentData = new EnvironmentData { Il2CppDistributionDirectory = "../il2cpp", DirectoryHoldingAlreTro = "../il2cpp/build/deploy", LinkerInvocationString = "alretro" };
                var buildLogic = new BuildLogic(environmentData, new PlatformAgnosticBuildLogic(environmentData));
                linked = buildLogic.SetupLink(new LinkRequest { Out = "linked", IncludeAssembly = new[] { "../assemblies/Game.dll" }, RuleSet = RuleSet.Aggressive });
            }

            // Read after both scopes have closed.
            var alreTro = _workspace.ReadGraph().Single("AlreTro");
            Assert.Equal("alretro --out=\"linked\" --include-assembly=\"../assemblies/Game.dll\" --rule-set=Aggressive", alreTro.CommandLine);
            Assert.Equal(new[] { "../assemblies/Game.dll", "../il2cpp/build/deploy/il2cpp.dll" }, alreTro.Inputs);
            Assert.Equal(new[] { "linked" }, alreTro.TargetDirectories);
            Assert.Equal(new NPath[] { "linked/Game.dll" }, linked.Files);
        }

        [Theory]
        [InlineData("Platform", "Nintendo64", typeof(ArgumentException), "Unknown platform: Nintendo64")]
        [InlineData("ToolChainPath", "../no-toolchain", typeof(ToolchainNotFoundException), "Could not find a clang compiler at ../no-toolchain/bin/clang")]
        [InlineData("Architecture", "mips", typeof(ArgumentException), "Unknown architecture: mips")]
        public void ConvertAndCompile_FailsSayingWhatIsWrong(string requestField, string value, Type exceptionType, string message)
        {
            var input = Input("ConvertAndCompileThroughNativeProgram");
            input["CompilationRequest"][requestField] = value;

            // ThrowsAny accepts any type, so the exact type is checked separately.
            var exception = Assert.ThrowsAny<Exception>(() => _workspace.Run(input));

            Assert.IsType(exceptionType, exception);
            Assert.Equal(message, exception.Message);
        }

        [Theory]
        [InlineData("out/Game/Game.x86_64", false)]
        [InlineData("out/Game/libGame.so", true)]
        public void OutputPath_NamesTheProgramAndPicksItsFormat(string outputPath, bool dynamicLibrary)
        {
            var input = Input("ConvertAndCompileThroughNativeProgram");
            input["CompilationRequest"]["Outputpath"] = outputPath;

            var graph = _workspace.Run(input);

            var link = graph.Producing(graph.Producing(outputPath).Inputs.Single());
            // The link output keeps the file name of the requested output path.
            Assert.EndsWith("/" + new NPath(outputPath).FileName, link.Outputs.Single());
            Assert.Equal(dynamicLibrary, link.CommandLine.Contains(" -shared "));
        }

        [Fact]
        public void StaticLibIl2Cpp_LinksLibIl2CppAndItsLibrariesIntoTheProgram()
        {
            var input = Input("ConvertAndCompileThroughNativeProgram");
            input["SettingsForConversionAndCompilation"]["StaticLibIl2Cpp"] = true;

            var graph = _workspace.Run(input);

            // With a static libil2cpp there is one Lib action, and its archive goes onto the
            // program's link line.
            var libIl2Cpp = graph.Single("Lib_Linux_x64").Outputs.Single();
            var executable = graph.Producing(graph.Producing("out/Game/Game").Inputs.Single());
            Assert.Contains($" \"{libIl2Cpp}\" ", executable.CommandLine);
            Assert.Contains(" -ldl -lpthread ", executable.CommandLine);
            // libil2cpp is no longer shipped as a shared library, but bdwgc still is.
            Assert.DoesNotContain("out/Game/il2cpp.so", graph.Aliases["FinalProgram"]);
            Assert.Contains("out/Game/bdwgc.so", graph.Aliases["FinalProgram"]);
        }

        [Fact]
        public void UserFlags_GoToEveryCompileAndLinkWithThoseOfTheLinkerFlagsFile()
        {
            // The quoted flag holds a space, so it must reach the link line as one quoted
            // argument.
            _workspace.Write("input/linker-flags.txt", "-Wl,--gc-sections \"-Wl,-rpath,$ORIGIN/my libs\"");
            var input = Input("ConvertAndCompileThroughNativeProgram");
            input["CompilationRequest"]["Settings"]["CompilerFlags"] = new JsonArray("-g", "-fno-omit-frame-pointer");
            input["CompilationRequest"]["Settings"]["LinkerFlags"] = new JsonArray("-Wl,-z,now");
            input["CompilationRequest"]["Settings"]["LinkerFlagsFile"] = "linker-flags.txt";

            var graph = _workspace.Run(input);

            Assert.All(graph.All("C_Linux_x64"), c => Assert.EndsWith(" -g -fno-omit-frame-pointer", c.CommandLine));
            // Flags from the request come first, then those from the flags file.
            Assert.All(graph.All("Link_Linux_x64"), l => Assert.Contains(" -Wl,-z,now -Wl,--gc-sections \"-Wl,-rpath,$ORIGIN/my libs\"", l.CommandLine));
        }
    }
}
