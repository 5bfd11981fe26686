/*
 * Locates build pipeline files under a root directory, the project's Library/Bee, and finds each
 * tool's analytics.json through the DAG target directories that the data provider reports.
 * Relative target directories are resolved against the project directory held in the driver
 * context. Loading the artifacts themselves is delegated to FileLoader.
 */
using System.Linq;
using NiceIO;

namespace Analytics.IBP
{
    public class DefaultBuildPipelineFileProvider : IBuildPipelineFileProvider
    {
        private readonly NPath _root;

        public DefaultBuildPipelineFileProvider(NPath beeLibraryRoot)
        {
            _root = beeLibraryRoot;
        }

        public static IBuildPipelineFileProvider CreateFromProjectDirectory(NPath projectDirectory)
        {
            return new DefaultBuildPipelineFileProvider(projectDirectory.Combine("Library", "Bee"));
        }

        public NPath BuildReport => _root.Combine("buildreport.json");
        
        /// <summary>
        /// Single() throws unless exactly one matching file exists in the root.
        /// </summary>
        public NPath TundraLog => _root.Files("tundra.log.json").Single();

        /// <summary>
        /// Uses only the first linker target directory and does not check that the file exists;
        /// AlreTroTableBuilder does that check.
        /// </summary>
        public NPath AlreTroAnalytics(AggregatorContext context)
        {
            var nodeDirectory = context.Data.GetLinkerOutputDirectory();
            var output = nodeDirectory.Combine("analytics.json");
            if (output.IsRelative)
            {
                return context.ParentContext.ProjectDirectory.Combine(output);
            }

            return output;
        }

        /// <summary>
        /// Probes each IL2CPP target directory in DAG order and returns the first analytics.json
        /// that exists. For example, with directories out/a and /abs/b and the project at /p, it
        /// tries /p/out/a/analytics.json and then /abs/b/analytics.json.
        /// </summary>
        public NPath Il2CppAnalytics(AggregatorContext context)
        {
            var targetDirectories = context.Data.GetIl2CppTargetDirectories();
            foreach (var nodeDirectory in targetDirectories)
            {
                var output = nodeDirectory.Combine("analytics.json");
                if (output.IsRelative)
                {
                    output = context.ParentContext.ProjectDirectory.Combine(output);
                }

                if (output.FileExists())
                    return output;
            }
            
            // When no directory holds the file, the exception lists every directory that was
            // tried.
            throw new System.IO.FileNotFoundException($"Could not find analytics.json in any of the following directories\n{targetDirectories.AggregateWithNewLine()}");
        }
        
        public IBuildPipelineDataProvider CreateDataProvider(DriverContext context)
        {
            var (report, playerDag, tundraLog) = FileLoader.LoadFiles(context);
            return new DefaultBuildPipelineDataProvider(report, playerDag, tundraLog);
        }
    }
}
