using System;
using System.Linq;
using System.Text.Json;
using Analytics.IBP.BuildReport;
using Analytics.IBP.PlayerDag;
using Analytics.IBP.TundraLog;
using NiceIO;

namespace Analytics.IBP
{
    public static class FileLoader
    {
        // The tundra log holds one JSON message a line; the first that has a dagFile names the player build graph
        // (a JSON file, relative to the project directory or absolute).
        public static (BuildReportData, PlayerDagData, TundraLogData) LoadFiles(DriverContext context)
        {
            var buildReport = Load<BuildReportData>(context.Files.BuildReport);
            // Lines are trimmed and blank lines dropped, so CRLF endings and a trailing newline
            // still parse. Lines are read lazily up to the first one with a dagFile, and any line
            // before it that is not valid JSON throws.
            var tundraLog = context.Files.TundraLog.ReadAllText()
                .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(line => JsonSerializer.Deserialize<TundraLogData>(line))
                .FirstOrDefault(message => message.dagFile != null)
                ?? throw new MissingBuildPipelineDataException($"{context.Files.TundraLog} does not name the graph file (dagFile)");
            var playerDag = Load<PlayerDagData>(context.ProjectDirectory.Combine(tundraLog.dagFile));
            return (buildReport, playerDag, tundraLog);
        }

        /// <summary>
        /// Reads the whole file at once; a missing file or invalid JSON throws.
        /// </summary>
        private static T Load<T>(NPath file) => JsonSerializer.Deserialize<T>(file.ReadAllText());
    }
}
