/*
 * Answers queries over parsed build artifacts that subclasses supply through abstract properties:
 * the build report's trace events, the player DAG's nodes and a tundra log. Lookups match names
 * exactly, either against trace event names or against the AnnotationName() of DAG nodes. The
 * tool-specific DAG lookups throw MissingBuildPipelineDataException when a node or its target
 * directories are absent. ToolStateFor combines the configured check with the ran check into a
 * three-way ToolState.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Analytics.IBP;
using Analytics.IBP.BuildReport;
using Analytics.IBP.PlayerDag;
using Analytics.IBP.TundraLog;
using NiceIO;

namespace Analytics.IBP
{
    public abstract class BaseBuildPipelineDataProvider : IBuildPipelineDataProvider
    {
        /// <summary>
        /// The methods below read these properties on every call; nothing is cached here.
        /// </summary>
        protected abstract BuildReportData BuildReport { get; }
        protected abstract PlayerDagData PlayerDag { get; }
        protected abstract TundraLogData TundraLog { get; }
        
        /// <summary>
        /// A tool counts as configured when any DAG node's AnnotationName() equals the name
        /// exactly.
        /// </summary>
        public virtual bool WasToolConfigured(string name)
        {
            return PlayerDag.Nodes.Any(n => n.AnnotationName() == name);
        }

        /// <summary>
        /// Whether a tool ran is judged from the build report: any trace event with exactly this
        /// name.
        /// </summary>
        public virtual bool DidToolRun(string name)
        {
            return BuildReport.traceEvents.Any(e => e.name == name);
        }

        public TraceSection[] TraceSectionsByName(string name)
        {
            return BuildReport.traceEvents.Where(n => n.name == name).ToArray();
        }

        /// <summary>
        /// First throws InvalidOperationException when there is no match, while the FirstOrDefault
        /// variant below returns null.
        /// </summary>
        public TraceSection FirstTraceSectionByName(string name)
        {
            return BuildReport.traceEvents.First(n => n.name == name);
        }

        public TraceSection FirstOrDefaultTraceSectionByName(string name)
        {
            return BuildReport.traceEvents.FirstOrDefault(n => n.name == name);
        }
        
        /// <summary>
        /// One pass over all events. Names that never match get no key, so callers need
        /// TryGetValue, and repeated query names collapse in the HashSet. For example, the names
        /// Csc and Link with the events Csc, X, Csc give a dictionary with one key, Csc, holding
        /// two sections.
        /// </summary>
        public Dictionary<string, List<TraceSection>> GetTraceSections(params string[] names)
        {
            var query = new HashSet<string>(names);
            var output = new Dictionary<string, List<TraceSection>>();
            foreach (var traceSection in BuildReport.traceEvents)
            {
                var name = traceSection.name;
                if (!query.Contains(name)) continue;
                if (!output.TryGetValue(name, out var list))
                {
                    output[name] = list = new List<TraceSection>();
                }
                list.Add(traceSection);
            }

            return output;
        }

        /// <summary>
        /// Groups by name only those events whose args exist and carry a non-empty analytics value.
        /// Events without args are skipped, not treated as failures.
        /// </summary>
        public Dictionary<string, List<TraceSection>> GetAnalyticsTraceSections()
        {
            var output = new Dictionary<string, List<TraceSection>>();
            foreach (var traceSection in BuildReport.traceEvents)
            {
                if (traceSection.args == null)
                    continue;
                if (string.IsNullOrEmpty(traceSection.args.analytics))
                    continue;

                var name = traceSection.name;
                if (!output.TryGetValue(name, out var list))
                {
                    output[name] = list = new List<TraceSection>();
                }
                list.Add(traceSection);
            }

            return output;
        }

        public NPath[] GetIl2CppTargetDirectories()
        {
            var node = PlayerDag.Nodes.FirstOrDefault(n => n.AnnotationName() == "IL2CPP_CodeGen");
            if (node == null) throw new MissingBuildPipelineDataException($"Could not find annotation node IL2CPP_CodeGen");
            if (node.TargetDirectories == null || node.TargetDirectories.Length == 0)
                throw new MissingBuildPipelineDataException($"Node IL2CPP_CodeGen did not have any TargetDirectories values");

            // The directories keep their DAG order, which Il2CppAnalytics relies on when it probes
            // them one after another.
            return node.TargetDirectories.Select(d => d.ToNPath()).ToArray();
        }

        public NPath GetLinkerOutputDirectory()
        {
            var node = PlayerDag.Nodes.FirstOrDefault(n => n.AnnotationName() == "AlreTro");
            if (node == null)
                throw new MissingBuildPipelineDataException($"Could not find annotation node AlreTro");
            if (node.TargetDirectories == null || node.TargetDirectories.Length == 0)
                throw new MissingBuildPipelineDataException($"Node AlreTro did not have any TargetDirectories values");

            // Only the first target directory is returned, even when the node lists several.
            return node.TargetDirectories[0];
        }
        
        public string GetCompilerAnnotation()
        {
            var node = PlayerDag.Nodes.FirstOrDefault(n => n.AnnotationName().StartsWith("C_"));
            if (node == null)
                throw new MissingBuildPipelineDataException($"Could not find annotation node starting with `C_`.  We assume the compiler annotation will start with this prefix");

            // Returns the first space-separated token of the full Annotation. For example, an
            // annotation "C_Foo bar" gives "C_Foo".
            return node.Annotation.Split(' ')[0];
        }

        public Node[] GetAnnotationNodes(string name)
        {
            return PlayerDag.Nodes.Where(n => n.AnnotationName() == name).ToArray();
        }
    }

    public static class BuildPipelineDataProviderExtensions
    {
        /// <summary>
        /// For example, a tool that is configured but has no matching trace event gives
        /// UsedButNotRan, and a tool that is not configured gives NotUsed whatever the report
        /// contains.
        /// </summary>
        public static ToolState ToolStateFor(this IBuildPipelineDataProvider data, string dagAnnotationPrefix, string buildReportSectionName)
        {
            if (!data.WasToolConfigured(dagAnnotationPrefix))
                return ToolState.NotUsed;

            if (data.DidToolRun(buildReportSectionName))
                return ToolState.Ran;

            return ToolState.UsedButNotRan;
        }
    }
}
