using NiceIO;

namespace Analytics
{
    public static class Driver
    {
        public static void Run(AnalyticsOptions options)
        {
            var projectDirectory = options.ProjectDirectory.ToNPath().MakeAbsolute();
            var files = IBP.DefaultBuildPipelineFileProvider.CreateFromProjectDirectory(projectDirectory);

            Run(new DriverContext(options, files, projectDirectory));
        }

        public static void Run(DriverContext context)
        {
            
            var data = context.Files.CreateDataProvider(context);
            var output = Aggregator.Aggregate(context, data);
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
