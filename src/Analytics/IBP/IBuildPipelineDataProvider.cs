using System.Collections.Generic;
using Analytics.IBP.BuildReport;
using NiceIO;

namespace Analytics.IBP
{
    /// <summary>
    /// Table builders read the build only through this interface, via AggregatorContext.Data.
    /// </summary>
    public interface IBuildPipelineDataProvider
    {
        bool WasToolConfigured(string name);
        bool DidToolRun(string name);
        TraceSection[] TraceSectionsByName(string name);
        TraceSection FirstOrDefaultTraceSectionByName(string name);
        Dictionary<string, List<TraceSection>> GetAnalyticsTraceSections();
        NPath[] GetIl2CppTargetDirectories();
        NPath GetLinkerOutputDirectory();
    }
}
