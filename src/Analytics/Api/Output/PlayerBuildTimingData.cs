namespace Analytics.Api.Output
{
    // Durations in milliseconds.
    [AnalyticsTable(1)]
    public class PlayerBuildTimingData
    {
        public string build_event_id { get; }
        /// <summary>
        /// Null leaves a step without a value, which is distinct from a step that took zero
        /// milliseconds.
        /// </summary>
        public double? build_player { get; set; }
        public double? preprocess_player { get; set; }
        public double? produce_player_script_assemblies { get; set; }
        public double? writing_asset_files { get; set; }
        public double? build_scripts_dlls { get; set; }
        public double? postprocess_built_player { get; set; }
        /// <summary>
        /// One entry per named node, each with its duration.
        /// </summary>
        public NodeTimingData[] node_summary_table { get; set; }

        /// <summary>
        /// Only build_event_id is fixed at construction; every timing is set afterwards.
        /// </summary>
        public PlayerBuildTimingData(string buildEventId)
        {
            build_event_id = buildEventId;
        }
    }

    public class NodeTimingData
    {
        public string name { get; }
        public double duration { get; }

        public NodeTimingData(string name, double duration)
        {
            this.name = name;
            this.duration = duration;
        }
    }
}
