using Analytics.Api.Output;

namespace Unity.IL2CPP.Api.Output.Analytics
{
    // The analytics.json that il2cpp writes into its output folder.
    public class Il2CppAnalyticsOutput
    {
        public Il2CppDataTable DataTable { get; set; }
    }

    /// <summary>
    /// The attribute must be on this class itself, because Aggregator does not look up inherited
    /// attributes.
    /// </summary>
    [AnalyticsTable(1)]
    public class Il2CppDataTable : ToolDataTable
    {
    }
}
