namespace Analytics.IBP.TundraLog
{
    // The message of Library/Bee/tundra.log.json that names the graph file the build ran.
    public class TundraLogData
    {
        /// <summary>
        /// Null on messages that do not name the graph file; FileLoader skips those.
        /// </summary>
        public string dagFile { get; set; }
    }
}
