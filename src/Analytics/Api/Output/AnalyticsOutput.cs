namespace Analytics.Api.Output
{
    public class AnalyticsOutput
    {
        public EditorAnalyticsTable[] tables { get; }

        public AnalyticsOutput(EditorAnalyticsTable[] tables)
        {
            this.tables = tables;
        }
    }

    /// <summary>
    /// The runtime type of msg must carry AnalyticsTableAttribute, or Aggregator throws when it
    /// validates the tables.
    /// </summary>
    public class EditorAnalyticsTable
    {
        public string name { get; }
        public object msg { get; }
        public int version { get; }

        public EditorAnalyticsTable(string name, object msg, int version)
        {
            this.name = name;
            this.msg = msg;
            this.version = version;
        }
    }
}
