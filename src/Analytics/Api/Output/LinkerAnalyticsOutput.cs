using Analytics.Api.Output;

namespace AlreTro.Api.Output.Analytics
{
    // The analytics.json that the linker AlreTro writes into its output folder (option_rule_set, the *_count fields, ...).
    public class LinkerAnalyticsOutput
    {
        public LinkerDataTable DataTable { get; set; }
    }

    /// <summary>
    /// Declared here rather than on ToolDataTable, because Aggregator's attribute check ignores
    /// inherited attributes.
    /// </summary>
    [AnalyticsTable(1)]
    public class LinkerDataTable : ToolDataTable
    {
    }
}
