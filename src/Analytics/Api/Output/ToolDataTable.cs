using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Analytics.Api.Output
{
    // The table a tool (il2cpp, the linker AlreTro) leaves in its analytics.json: the table builder sets
    // build_event_id and node_executed, every other field is carried through unchanged.
    public abstract class ToolDataTable
    {
        public string build_event_id { get; set; }
        public bool node_executed { get; set; }

        /// <summary>
        /// JsonExtensionData collects every JSON property that has no matching member, and
        /// serialization writes those properties back out.
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, JsonElement> Fields { get; set; }
    }
}
