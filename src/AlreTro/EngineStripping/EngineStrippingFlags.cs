/*
 * Lists engine stripping options as sequential values 0 to 4, not combinable bits.
 */
namespace AlreTro.EngineStripping
{
    public enum EngineStrippingFlags
    {
        EnableAnalytics,
        EnablePerformanceReporting,
        EnableUnityConnect,
        EnableCrashReporting,
        EnableVR, 
    }
}
