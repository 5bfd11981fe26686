// Stand-in for the Bee build system's Bee.Core, not rebuilt: the context a build program runs in, its input data
// and the backend that records the graph (actions, aliases, dependencies). When the context is disposed the graph
// is written as `<name>.dag.json` into the current directory. Nothing is built and no action is run.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Bee.Core.Stevedore;
using NiceIO;

namespace Bee.Core
{
    public class BuildProgramContext : IDisposable
    {
        readonly string _name;

        public BuildProgramContext(string[] args, string name)
        {
            _name = name;
            Backend = Backend.Current = new Backend();
        }

        public Backend Backend { get; }

        public InputData InputData { get; } = new InputData();

        public void Dispose()
        {
            Backend.WriteGraph(NPath.CurrentDirectory.Combine($"{_name}.dag.json"));
            Backend.Current = null;
        }
    }

    public class InputData
    {
        static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            IncludeFields = true,
            Converters = { new JsonStringEnumConverter(), new NPathConverter() }
        };

        public T Get<T>() => JsonSerializer.Deserialize<T>(NPath.CurrentDirectory.Combine("bee-inputdata.json").ReadAllText(), Options);

        class NPathConverter : JsonConverter<NPath>
        {
            public override NPath Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) => reader.GetString();

            public override void Write(Utf8JsonWriter writer, NPath value, JsonSerializerOptions options) => writer.WriteStringValue(value.ToString());
        }
    }

    public enum CachingMode
    {
        Default,
        MakeNonRepositoryDirectoryContentHaveTimestampBasedDigest,
        CacheableLocally
    }

    public class Backend
    {
        readonly List<Node> _nodes = new List<Node>();
        readonly Dictionary<string, List<string>> _aliases = new Dictionary<string, List<string>>();
        readonly Dictionary<string, List<string>> _dependencies = new Dictionary<string, List<string>>();
        readonly List<string> _fileSignatures = new List<string>();
        readonly List<string> _extensionsScannedByHash = new List<string>();

        public static Backend Current { get; internal set; }

        public NPath ArtifactsPath { get; } = "artifacts";

        public StevedoreSettings StevedoreSettings { get; set; }

        public void AddExtensionToBeScannedByHashInsteadOfTimeStamp(params string[] extensions) => _extensionsScannedByHash.AddRange(extensions);

        public void AddFileSignature(NPath file) => _fileSignatures.Add(file.ToString());

        public void AddAliasDependency(string alias, params NPath[] dependencies) => AddTo(_aliases, alias, dependencies);

        public void AddDependency(NPath target, params NPath[] dependencies) => AddTo(_dependencies, target.ToString(), dependencies);

        static void AddTo(Dictionary<string, List<string>> map, string key, NPath[] paths)
        {
            if (!map.TryGetValue(key, out var list))
                map[key] = list = new List<string>();
            list.AddRange(paths.Select(p => p.ToString()));
        }

        public void AddAction(
            string actionName,
            NPath[] targetFiles,
            NPath[] inputs,
            string executableStringFor,
            string[] commandLineArguments,
            bool supportResponseFile = false,
            Dictionary<string, string> environmentVariables = null,
            string[] allowedOutputSubstrings = null,
            bool allowUnexpectedOutput = false,
            bool allowUnwrittenOutputFiles = false,
            bool allowUnusedInputs = false,
            NPath[] orderOnlyDependencies = null,
            NPath[] implicitInputs = null,
            NPath[] targetDirectories = null,
            NPath[] filesToHash = null,
            string[] toolVersions = null,
            NPath[] leafInputs = null,
            CachingMode cachingMode = CachingMode.Default,
            NPath[] cachedInputs = null,
            string chromeTraceFile = null,
            string argumentSeparator = " ")
        {
            var targets = targetFiles.Select(t => t.ToString()).ToArray();
            _nodes.Add(new Node(
                targets.Length == 0 ? actionName : $"{actionName} {targets[0]}",
                actionName,
                string.Join(argumentSeparator, commandLineArguments.Prepend(executableStringFor)),
                inputs.Select(i => i.ToString()).ToArray(),
                targets,
                (targetDirectories ?? Array.Empty<NPath>()).Select(d => d.ToString()).ToArray()));
        }

        // an action that writes the given text into the file
        internal void AddWriteTextAction(NPath file, string contents) =>
            _nodes.Add(new Node($"WriteText {file}", "WriteText", "", Array.Empty<string>(), new[] { file.ToString() }, Array.Empty<string>(), contents));

        internal void WriteGraph(NPath file)
        {
            var graph = new
            {
                Nodes = _nodes,
                Aliases = _aliases,
                Dependencies = _dependencies,
                FileSignatures = _fileSignatures,
                ExtensionsScannedByHash = _extensionsScannedByHash
            };
            File.WriteAllText(file.MakeAbsolute(), JsonSerializer.Serialize(graph, new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
        }

        record Node(string Annotation, string ActionName, string CommandLine, string[] Inputs, string[] Outputs, string[] TargetDirectories,
            [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string WriteTextFilePayload = null);
    }

    public static class HostPlatform
    {
        public static string Exe => OperatingSystem.IsWindows() ? ".exe" : "";

        public static string Pick(string linux, string mac, string windows) =>
            OperatingSystem.IsWindows() ? windows : OperatingSystem.IsMacOS() ? mac : linux;

        public static string Pick(string linux, string macX64, string macArm64, string windows) =>
            Pick(linux, RuntimeInformation.OSArchitecture == System.Runtime.InteropServices.Architecture.Arm64 ? macArm64 : macX64, windows);
    }

    public class CopyTool
    {
        static readonly CopyTool _instance = new CopyTool();

        public static CopyTool Instance() => _instance;

        public NPath Setup(NPath target, NPath source)
        {
            Backend.Current.AddAction("CopyFiles", new[] { target }, new[] { source }, "cp", new[] { source.InQuotes(), target.InQuotes() });
            return target;
        }
    }
}
