/*
 * Produces the alreTroData table from the linker's analytics.json when that tool was configured
 * and its data source is not disabled. It deserializes the file, stamps the build event id and
 * whether the node ran, and takes the version from LinkerDataTable's attribute.
 */
using System.IO;
using System.Text.Json;
using Analytics.Api.Output;
using AlreTro.Api.Output.Analytics;

namespace Analytics.TableBuilders
{
    public class AlreTroTableBuilder : BaseTableBuilder
    {
        public override bool ShouldInclude(AggregatorContext context)
        {
            if (context.ParentContext.Options.DisabledDataSource.HasFlag(DataSources.AlreTro))
                return false;

            // The table is included whether or not the tool ran in this build, as long as it was
            // configured; node_executed records which case it was.
            return context.PlayerBuildProperties.AlreTroState == ToolState.UsedButNotRan ||
                   context.PlayerBuildProperties.AlreTroState == ToolState.Ran;
        }

        public override EditorAnalyticsTable[] GenerateData(AggregatorContext context)
        {
            var analyticsFile = context.ParentContext.Files.AlreTroAnalytics(context);

            // A missing file throws, which aborts the whole aggregation rather than dropping just
            // this table.
            if (!analyticsFile.FileExists())
                throw new FileNotFoundException($"Missing analytics file : {analyticsFile}");

            var contents = analyticsFile.ReadAllText();
            var raw = JsonSerializer.Deserialize<LinkerAnalyticsOutput>(contents);
            
            var alreTroData = raw.DataTable;
            alreTroData.build_event_id = context.BuildEventId;
            alreTroData.node_executed = context.PlayerBuildProperties.AlreTroState == ToolState.Ran;

            return new[] { new EditorAnalyticsTable("alreTroData", alreTroData, AnalyticsTableAttribute.GetTableVersionNumber<LinkerDataTable>()) };

        }
    }
}
