using NiceIO;

namespace Analytics.IBP
{
    public interface IBuildPipelineFileProvider
    {
        NPath BuildReport { get; }
        NPath TundraLog { get; }
        /// <summary>
        /// These paths take the aggregator context, so they can only be resolved after the data is
        /// loaded.
        /// </summary>
        NPath AlreTroAnalytics(AggregatorContext context);
        NPath Il2CppAnalytics(AggregatorContext context);
        IBuildPipelineDataProvider CreateDataProvider(DriverContext context);
    }
}
