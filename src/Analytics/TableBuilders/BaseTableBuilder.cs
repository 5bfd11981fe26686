/*
 * Contract for the builders that Aggregator discovers: ShouldInclude decides whether GenerateData
 * is called at all.
 */
using Analytics.Api.Output;

namespace Analytics.TableBuilders
{
    public abstract class BaseTableBuilder
    {
        public abstract bool ShouldInclude(AggregatorContext context);

        public abstract EditorAnalyticsTable[] GenerateData(AggregatorContext context);
    }
}
