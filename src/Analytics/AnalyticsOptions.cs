/*
 * Holds the command-line settings that Program's parser fills in. HelpDetails gives each option
 * its help text, and HideFromHelp keeps DisabledDataSource out of the listing. Table builders test
 * DisabledDataSource with HasFlag to skip data sources.
 */
using Unity.Api.Attributes;
using Unity.Options;

namespace Analytics
{
    public class AnalyticsOptions
    {
        [HelpDetails("A unity project directory that analytics data should be parsed from")]
        public string ProjectDirectory;

        [HelpDetails("File path to write the output too")]
        public string OutputPath;

        [HelpDetails("The build guid from the Editor")]
        public string BuildEventId;

        [HideFromHelp]
        public DataSources DisabledDataSource = DataSources.None;

        /// <summary>
        /// Driver uses this name when ProfilerReport is set but ProfilerOutputFile was left null.
        /// </summary>
        public const string DefaultProfileOutputFileName = "analyticsprofile.json";

        [HelpDetails("Enables producing a profiler json file")]
        public bool ProfilerReport;

        [HelpDetails("The location where to write the profiler output")]
        public string ProfilerOutputFile;
    }
}
