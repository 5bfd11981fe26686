using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Analytics;
using Xunit;

namespace Tests
{
    // Runs Analytics.Command's Main on a copy of data/analytics/SampleProject.
    public class AnalyticsCommandTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own random folder and
        /// its own copy of the sample project.
        /// </summary>
        readonly string _project = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public AnalyticsCommandTests()
        {
            var sample = Path.Combine(AppContext.BaseDirectory, "data/analytics/SampleProject");
            // The sample is copied recursively; File.Copy does not create missing folders, so each
            // target's parent is created first.
            foreach (var file in Directory.GetFiles(sample, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(_project, Path.GetRelativePath(sample, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
        }

        public void Dispose() => Directory.Delete(_project, true);

        /// <summary>
        /// Calls the analytics assembly's entry point in this process and captures what it writes
        /// to standard output. Main must return int for the cast to hold. Exceptions from Main
        /// arrive wrapped in TargetInvocationException.
        /// </summary>
        static (int exitCode, string output) Run(params string[] args)
        {
            var previous = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                return ((int)typeof(Driver).Assembly.EntryPoint.Invoke(null, new object[] { args }), output.ToString());
            }
            finally
            {
                // Restored in finally so a throwing Main does not leave later tests writing into
                // this test's writer.
                Console.SetOut(previous);
            }
        }

        string OutputPath => Path.Combine(_project, "analytics.json");

        /// <summary>
        /// The three options every run must give; a missing one fails the run with exit code 1.
        /// </summary>
        string[] ArgsWith(params string[] more) =>
            new[] { $"--project-directory={_project}", $"--output-path={OutputPath}", "--build-event-id=1234" }.Concat(more).ToArray();

        /// <summary>
        /// A missing table gives a default JsonElement, so the next GetProperty on it throws
        /// instead of returning null.
        /// </summary>
        JsonElement Table(string name) =>
            JsonDocument.Parse(File.ReadAllText(OutputPath)).RootElement.GetProperty("tables").EnumerateArray()
                .FirstOrDefault(t => t.GetProperty("name").GetString() == name);

        /// <summary>
        /// Sorted, so the order of tables in the file does not matter.
        /// </summary>
        string[] TableNames() =>
            JsonDocument.Parse(File.ReadAllText(OutputPath)).RootElement.GetProperty("tables").EnumerateArray()
                .Select(t => t.GetProperty("name").GetString()).OrderBy(n => n).ToArray();

        string SummaryNames() =>
            string.Join(",", Table("playerBuildTimingData").GetProperty("msg").GetProperty("node_summary_table").EnumerateArray().Select(n => n.GetProperty("name").GetString()));

        /// <summary>
        /// Replaces every match; if the text is not found the file stays as it was and the test
        /// checks an unedited project.
        /// </summary>
        void Edit(string file, string find, string replace)
        {
            var path = Path.Combine(_project, file);
            File.WriteAllText(path, File.ReadAllText(path).Replace(find, replace));
        }

        /// <summary>
        /// The empty InlineData passes no arguments at all, which must print the help just as
        /// --help does.
        /// </summary>
        [Theory]
        [InlineData]
        [InlineData("--help")]
        public void Help_ListsTheOptionsButTheHiddenOnes(params string[] args)
        {
            var (exitCode, output) = Run(args);

            Assert.Equal(0, exitCode);
            Assert.Contains("--project-directory=<value>", output);
            Assert.Contains("--profiler-report ", output);
            Assert.DoesNotContain("--disabled-data-source", output);
        }

        [Theory]
        [InlineData("Unknown arguments : \n\t --unknown\n\t plain\n", "--unknown", "plain", "--project-directory=p")]
        [InlineData("Unknown arguments : \n\t --build-event-id\n", "--build-event-id", "--project-directory=p")]
        [InlineData("Missing required option : --project-directory\n", "--output-path=o", "--build-event-id=1")]
        [InlineData("Missing required option : --output-path\n", "--project-directory=p", "--build-event-id=1")]
        [InlineData("Missing required option : --build-event-id\n", "--project-directory=p", "--output-path=o")]
        public void UnknownArgumentsAndMissingOptions_AreNamed(string expected, params string[] args)
        {
            Assert.Equal((1, expected), Run(args));
        }

        [Fact]
        public void Run_WritesTimingIl2CppAndLinkerTables()
        {
            Assert.Equal(0, Run(ArgsWith()).exitCode);

            Assert.Equal(new[] { "alreTroData", "il2cppData", "playerBuildTimingData" }, TableNames());
            var timing = Table("playerBuildTimingData").GetProperty("msg");
            Assert.Equal(60000, timing.GetProperty("build_player").GetDouble());
            Assert.Equal(500, timing.GetProperty("build_scripts_dlls").GetDouble());
            Assert.Equal("Csc,Csc,AlreTro.exe,il2cpp.exe", SummaryNames());
            var il2cpp = Table("il2cppData").GetProperty("msg");
            Assert.Equal("1234", il2cpp.GetProperty("build_event_id").GetString());
            Assert.True(il2cpp.GetProperty("node_executed").GetBoolean());
            Assert.Equal(48211, il2cpp.GetProperty("generated_method_count").GetInt32());
            var linker = Table("alreTroData").GetProperty("msg");
            Assert.True(linker.GetProperty("node_executed").GetBoolean());
            Assert.Equal("Minimal", linker.GetProperty("option_rule_set").GetString());
            Assert.Equal(42, linker.GetProperty("assembly_counts_total_in").GetInt32());
        }

        [Theory]
        [InlineData("AlreTro,Il2Cpp,EditorTimedSections", "playerBuildTimingData", "AlreTro.exe,il2cpp.exe")]
        [InlineData("PlayerBuildTiming", "alreTroData,il2cppData", null)]
        public void DisabledDataSources_AreLeftOut(string disabled, string tables, string summary)
        {
            Assert.Equal(0, Run(ArgsWith($"--disabled-data-source={disabled}")).exitCode);

            Assert.Equal(tables, string.Join(",", TableNames()));
            // With PlayerBuildTiming disabled there is no timing table, so the summary checks are
            // skipped.
            if (summary != null)
            {
                Assert.Equal(summary, SummaryNames());
                // The timing table still lists the tool nodes but no longer has build_player.
                Assert.False(Table("playerBuildTimingData").GetProperty("msg").TryGetProperty("build_player", out _));
            }
        }

        [Fact]
        public void ToolState_ToolThatDidNotRunIsMarkedAndOneNotInTheGraphIsLeftOut()
        {
            // A "(skipped)" suffix marks il2cpp as a node that did not run, so its table stays but
            // says so.
            Edit("Library/Bee/buildreport.json", "{\"name\":\"il2cpp.exe\"", "{\"name\":\"il2cpp.exe (skipped)\"");
            // With the AlreTro node renamed, the linker is no longer in the graph and its table is
            // left out.
            Edit("Library/Bee/Player.dag.json", "{\"Annotation\":\"AlreTro ", "{\"Annotation\":\"Copy ");

            Assert.Equal(0, Run(ArgsWith()).exitCode);

            Assert.Equal(new[] { "il2cppData", "playerBuildTimingData" }, TableNames());
            Assert.False(Table("il2cppData").GetProperty("msg").GetProperty("node_executed").GetBoolean());
        }

        [Theory]
        [InlineData("Library/Bee/artifacts/UnityLinkerOutput/analytics.json", null, "Missing analytics file")]
        [InlineData("Library/Bee/artifacts/il2cppOutput/data/analytics.json", null, "Could not find analytics.json in any of the following directories")]
        [InlineData("Library/Bee/Player.dag.json", "\"Library/Bee/artifacts/UnityLinkerOutput\"]", "Node AlreTro did not have any TargetDirectories values")]
        [InlineData("analytics.json", null, "Expected a file path, but")]
        public void MissingDataAndADirectoryAsOutput_FailTheRun(string file, string targetDirectory, string message)
        {
            var path = Path.Combine(_project, file);
            // With no directory edit, an existing file is deleted; otherwise a folder is made at
            // the path, which is how analytics.json becomes a folder in the output-path case.
            if (targetDirectory != null)
                Edit(file, targetDirectory, "]");
            else if (File.Exists(path))
                File.Delete(path);
            else
                Directory.CreateDirectory(path);

            var error = Assert.Throws<TargetInvocationException>(() => Run(ArgsWith()));
            Assert.Contains(message, error.InnerException.Message);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ProfilerReport_WritesThePhasesAsChromeTrace(bool report)
        {
            var profile = Path.Combine(_project, "profile.json");

            var args = ArgsWith($"--profiler-output-file={profile}");

            // The output file is given in both cases; only --profiler-report decides whether it is
            // written.
            Run(report ? args.Append("--profiler-report").ToArray() : args);

            Assert.Equal(report, File.Exists(profile));
            if (report)
            {
                var names = JsonDocument.Parse(File.ReadAllText(profile)).RootElement.GetProperty("traceEvents").EnumerateArray().Select(e => e.GetProperty("name").GetString());
                // Only these phases must be present; other trace events are allowed.
                Assert.Subset(names.ToHashSet(), new[] { "Load files", "Aggregate", "Write" }.ToHashSet());
            }
        }
    }
}
