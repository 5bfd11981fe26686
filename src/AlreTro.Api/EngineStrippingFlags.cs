/*
 * A plain enum numbered 0 to 4; LinkRequest holds several in a list.
 */
namespace AlreTro.Api
{
    public enum EngineStrippingFlags
    {
        EnableAnalytics,
        EnablePerformanceReporting,
        EnableUnityConnect,
        EnableCrashReporting,
        EnableVR
    }
}
