/*
 * Produces the il2cppData table from IL2CPP's analytics.json when that tool was configured and its
 * data source is not disabled. It stamps the build event id and whether the node ran onto the
 * deserialized data table.
 */
using System.Text.Json;
using Analytics.Api.Output;
using Unity.IL2CPP.Api.Output.Analytics;

namespace Analytics.TableBuilders
{
    public class Il2CppTableBuilder : BaseTableBuilder
    {
        public override bool ShouldInclude(AggregatorContext context)
        {
            if (context.ParentContext.Options.DisabledDataSource.HasFlag(DataSources.Il2Cpp))
                return false;

            return context.PlayerBuildProperties.Il2CppState == ToolState.UsedButNotRan ||
                   context.PlayerBuildProperties.Il2CppState == ToolState.Ran;
        }

        public override EditorAnalyticsTable[] GenerateData(AggregatorContext context)
        {
            // Il2CppAnalytics already throws when no target directory has the file, so no
            // existence check is needed here.
            var containerFile = context.ParentContext.Files.Il2CppAnalytics(context);
            var contents = containerFile.ReadAllText();
            var raw = JsonSerializer.Deserialize<Il2CppAnalyticsOutput>(contents);

            var il2cppData = raw.DataTable;
            il2cppData.build_event_id = context.BuildEventId;
            // The value is false for UsedButNotRan, the only other state that passes
            // ShouldInclude.
            il2cppData.node_executed = context.PlayerBuildProperties.Il2CppState == ToolState.Ran;
            return new[]
            {
                new EditorAnalyticsTable(
                    "il2cppData",
                    il2cppData,
                    AnalyticsTableAttribute.GetTableVersionNumber<Il2CppDataTable>())
            };
        }
    }
}
