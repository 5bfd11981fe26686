using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Unity.IL2CPP.Bee.IL2CPPExeCompileCppBuildProgram;
using Xunit;

namespace Tests
{
    // NPath's current directory and Bee's current backend are process-wide: these tests run one at a time
    [CollectionDefinition(nameof(BuildProgramWorkspace), DisableParallelization = true)]
    public class BuildProgramCollection
    {
    }

    // A temp folder with a tiny il2cpp distribution, generated C++, an assembly, a clang toolchain folder and an
    // `input` folder for bee-inputdata.json, where the build program writes its graph.
    public sealed class BuildProgramWorkspace : IDisposable
    {
        /// <summary>
        /// A new uniquely named folder, so workspaces never share files.
        /// </summary>
        public string Root { get; } = Directory.CreateTempSubdirectory("buildprogram").FullName;

        public string InputDirectory => Path.Combine(Root, "input");

        public BuildProgramWorkspace()
        {
            // All files are empty; only their presence matters, for example a clang compiler under
            // the toolchain folder.
            foreach (var file in new[]
                     {
                         "il2cpp/build/deploy/il2cpp.dll", "il2cpp/libil2cpp/vm/Runtime.cpp", "il2cpp/external/bdwgc/extra/gc.c",
                         "il2cpp/external/bdwgc/extra/krait_signal_handler.c", "il2cpp/external/zlib/adler32.c",
                         "generated/Game.cpp", "generated/Data/Metadata/global-metadata.dat", "assemblies/Game.dll",
                         "toolchain/bin/clang", "toolchain/bin/llvm-ar"
                     })
                Write(file, "");
        }

        public void Write(string relativePath, string content)
        {
            var path = Path.Combine(Root, relativePath);
            // Parent folders are created first so nested paths can be written; an existing file is
            // overwritten.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
        }

        /// <summary>
        /// Paths are relative to the input folder the build program runs from.
        /// </summary>
        public static JsonObject EnvironmentData() => new JsonObject
        {
            ["Il2CppDistributionDirectory"] = "../il2cpp",
            ["Il2CppDepsDirectory"] = "../il2cpp_deps",
            ["DirectoryHoldingIL2CPP"] = "../il2cpp/build/deploy",
            ["DirectoryHoldingAlreTro"] = "../il2cpp/build/deploy",
            ["Il2CppInvocationString"] = "il2cpp",
            ["LinkerInvocationString"] = "alretro",
            ["BigLibIl2CppDirectory"] = "libil2cpp",
            ["TinyLibIl2CppDirectory"] = "libil2cpptiny",
            ["BdwgcDirectory"] = "external/bdwgc",
            ["MonoSourcesDirectory"] = "external/mono/mono"
        };

        /// <summary>
        /// Builds new objects on every call, so a test can edit its input without affecting others.
        /// </summary>
        public static JsonObject Input(string mode) => new JsonObject
        {
            ["Mode"] = mode,
            ["EnvironmentData"] = EnvironmentData(),
            ["ConversionRequest"] = new JsonObject { ["Assembly"] = new JsonArray("../assemblies/Game.dll"), ["Generatedcppdir"] = "../generated" },
            ["SettingsForConversionAndCompilation"] = new JsonObject { ["Dotnetprofile"] = "unityaot" },
            ["CompilationRequest"] = new JsonObject
            {
                ["Platform"] = "Linux",
                ["Architecture"] = "x64",
                ["Outputpath"] = "out/Game/Game",
                ["ToolChainPath"] = "../toolchain",
                ["Settings"] = new JsonObject { ["Configuration"] = "Release" }
            }
        };

        // runs the build program for the input and reads the graph it wrote
        public Graph Run(JsonObject input)
        {
            // Overwritten on every run, so one workspace can run several inputs in turn.
            Write("input/bee-inputdata.json", input.ToJsonString());
            BuildProgram.Main(Array.Empty<string>(), InputDirectory);
            return ReadGraph();
        }

        /// <summary>
        /// Property names must match the graph's JSON exactly, since System.Text.Json matches
        /// case-sensitively by default.
        /// </summary>
        public Graph ReadGraph() => JsonSerializer.Deserialize<Graph>(File.ReadAllText(Path.Combine(InputDirectory, "il2cpp.dag.json")));

        public void Dispose() => Directory.Delete(Root, true);
    }

    /// <summary>
    /// WriteTextFilePayload stays null for nodes that do not write a text file.
    /// </summary>
    public record Node(string Annotation, string ActionName, string CommandLine, string[] Inputs, string[] Outputs, string[] TargetDirectories, string WriteTextFilePayload = null);

    public record Graph(Node[] Nodes, Dictionary<string, string[]> Aliases)
    {
        public Node[] All(string actionName) => Nodes.Where(n => n.ActionName == actionName).ToArray();

        /// <summary>
        /// Throws unless exactly one node has the action.
        /// </summary>
        public Node Single(string actionName) => Nodes.Single(n => n.ActionName == actionName);

        /// <summary>
        /// Throws unless exactly one node lists the output.
        /// </summary>
        public Node Producing(string output) => Nodes.Single(n => n.Outputs.Contains(output));
    }
}
