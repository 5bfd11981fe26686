/*
 * Fixed file and directory names: the default snapshot path under temp, a diagnostics folder name,
 * and the profile, pause and analytics file names.
 */
namespace AlreTro.Api
{
    public static class Constants
    {
        public const string DefaultSnapshotDirectoryUnderTemp = "AlreTro//Snapshots";

        public const string DiagnosticsDirectoryName = "AlreTro_Diagnostics";
        public const string ProfileJsonFileName = "profile.json";
        public const string PauseFileName = "DeleteToResume.txt";
        public const string AnalyticsFileName = "analytics.json";
    }
}
