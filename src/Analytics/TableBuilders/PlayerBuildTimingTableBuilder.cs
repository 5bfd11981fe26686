/*
 * Builds the playerBuildTimingData table, which is included unless the PlayerBuildTiming source is
 * disabled. Editor section durations come from the first trace event with each name. The node
 * summary collects Csc events plus every trace event that carries analytics args. The
 * EditorTimedSections flag suppresses the named sections and the Csc rows, but not the analytics
 * rows.
 */
using System.Collections.Generic;
using System.Linq;
using Analytics.Api.Output;
using Analytics.IBP.BuildReport;

namespace Analytics.TableBuilders
{
    public class PlayerBuildTimingTableBuilder : BaseTableBuilder
    {
        public override bool ShouldInclude(AggregatorContext context)
        {
            return !context.ParentContext.Options.DisabledDataSource.HasFlag(DataSources.PlayerBuildTiming);
        }

        public override EditorAnalyticsTable[] GenerateData(AggregatorContext context)
        {
            return new[] 
            { 
                new EditorAnalyticsTable("playerBuildTimingData", 
                CreatePlayerBuildTimingData(context),
                AnalyticsTableAttribute.GetTableVersionNumber<PlayerBuildTimingData>())
            };
        }

        private static PlayerBuildTimingData CreatePlayerBuildTimingData(AggregatorContext context)
        {
            var timingData = new PlayerBuildTimingData(context.BuildEventId);

            var data = context.Data;
            if (!context.ParentContext.Options.DisabledDataSource.HasFlag(DataSources.EditorTimedSections))
            {
                // Only the first event with each name counts; the null-conditional leaves the
                // field null when the report lacks that section.
                timingData.build_player = data.FirstOrDefaultTraceSectionByName("Build player")?.DurationInMilliseconds();
                timingData.preprocess_player = data.FirstOrDefaultTraceSectionByName("Preprocess Player")?.DurationInMilliseconds();
                timingData.produce_player_script_assemblies = data.FirstOrDefaultTraceSectionByName("ProducePlayerScriptAssemblies")?.DurationInMilliseconds();
                timingData.writing_asset_files = data.FirstOrDefaultTraceSectionByName("Writing asset files")?.DurationInMilliseconds();
                timingData.build_scripts_dlls = data.FirstOrDefaultTraceSectionByName("Build scripts DLLs")?.DurationInMilliseconds();
                timingData.postprocess_built_player = data.FirstOrDefaultTraceSectionByName("Postprocess built player")?.DurationInMilliseconds();
            }

            var nodeSummaryTable = new List<NodeTimingData>();

            if (!context.ParentContext.Options.DisabledDataSource.HasFlag(DataSources.EditorTimedSections))
            {
                // Each Csc event becomes its own row; durations are not summed.
                nodeSummaryTable.AddRange(data.TraceSectionsByName("Csc").Select((TraceSection section) => new NodeTimingData(section.name, section.DurationInMilliseconds())));
            }

            // Rows here come one per event. A Csc event that also carries analytics args therefore
            // appears twice when EditorTimedSections is enabled.
            nodeSummaryTable.AddRange(data.GetAnalyticsTraceSections().SelectMany(pair => pair.Value).Select((TraceSection section) => new NodeTimingData(section.name, section.DurationInMilliseconds())));
            timingData.node_summary_table = nodeSummaryTable.ToArray();

            return timingData;
        }
    }
}
