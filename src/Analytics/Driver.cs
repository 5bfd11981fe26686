/*
 * Runs the pipeline. It resolves the project directory to an absolute path and builds a file
 * provider rooted at Library/Bee. It then loads the data, aggregates the tables and writes the
 * JSON, each step inside its own TinyProfiler section. DriverContext carries the options, the file
 * provider and the project directory into every later stage.
 */
using Analytics.Api.Output;
using NiceIO;
using Unity.TinyProfiling;

namespace Analytics
{
    public static class Driver
    {
        public static void Run(AnalyticsOptions options)
        {
            // The directory is made absolute because relative tool output directories are later
            // combined with it in DefaultBuildPipelineFileProvider.
            var projectDirectory = options.ProjectDirectory.ToNPath().MakeAbsolute();
            var files = IBP.DefaultBuildPipelineFileProvider.CreateFromProjectDirectory(projectDirectory);

            Run(new DriverContext(options, files, projectDirectory));
            // The profiler report is written only after the pipeline returns, so an exception in
            // Run means no report.
            if (options.ProfilerReport)
                TinyProfiler.WriteTo(options.ProfilerOutputFile ?? AnalyticsOptions.DefaultProfileOutputFileName);
        }

        /// <summary>
        /// This overload takes a prepared context, such as one with a different file provider. It
        /// does not write the profiler report.
        /// </summary>
        public static void Run(DriverContext context)
        {
            
            IBP.IBuildPipelineDataProvider data;
            using (TinyProfiler.Section("Load files"))
                data = context.Files.CreateDataProvider(context);
            AnalyticsOutput output;
            using (TinyProfiler.Section("Aggregate"))
                output = Aggregator.Aggregate(context, data);
            using (TinyProfiler.Section("Write"))
                Writer.Write(output, context.Options.OutputPath);
        }
    }

    public class DriverContext
    {
        public AnalyticsOptions Options { get; }
        
        public IBP.IBuildPipelineFileProvider Files { get; }
        
        public NPath ProjectDirectory { get; }

        public DriverContext(AnalyticsOptions options, IBP.IBuildPipelineFileProvider files, NPath projectDirectory)
        {
            Options = options;
            Files = files;
            ProjectDirectory = projectDirectory;
        }
    }
}
