/*
 * Builds one AnalyticsOutput by finding table builder classes through reflection, asking each
 * whether it applies to this build, and collecting the tables it generates. A single
 * AggregatorContext is created first and shared by every builder. It holds the driver context, the
 * data provider and the tool states. Every generated table's payload type must carry
 * AnalyticsTableAttribute. Otherwise an exception aborts the whole aggregation and no output is
 * returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Analytics.Api.Output;
using Analytics.TableBuilders;

namespace Analytics
{
    public class Aggregator
    {
        public static AnalyticsOutput Aggregate(DriverContext driverContext,
            IBP.IBuildPipelineDataProvider buildPipelineData)
        {
            var ctx = SetupContext(driverContext, buildPipelineData);

            // Only concrete classes whose direct base type is BaseTableBuilder are picked up, so a
            // class deriving from another builder is skipped. Each one needs a public
            // parameterless constructor for Activator.CreateInstance. Tables appear in the order
            // reflection returns the types.
            var tableBuilders = typeof(Aggregator)
                .Assembly
                .GetTypes()
                .Where(t => t.BaseType != null &&
                            t.BaseType == typeof(BaseTableBuilder) &&
                            !t.IsAbstract)
                .Select(t => (BaseTableBuilder)Activator.CreateInstance(t))
                .ToArray();

            var tables = new List<EditorAnalyticsTable>();
            foreach (var tableBuilder in tableBuilders)
            {
                if (tableBuilder.ShouldInclude(ctx))
                {
                    var backingTable = tableBuilder.GenerateData(ctx);
                    // Validation happens before AddRange, so one bad table throws and none of the
                    // tables collected so far are returned.
                    ValidateTables(backingTable);
                    tables.AddRange(backingTable);
                }
            }

            return new AnalyticsOutput(tables.ToArray());
        }

        private static void ValidateTables(EditorAnalyticsTable[] tables)
        {
            foreach (var table in tables)
            {
                // The check uses the runtime type of msg, not the type it is declared as.
                AssertTableTypeHasAnalyticsTableAttribute(table.msg.GetType());
            }
        }

        private static void AssertTableTypeHasAnalyticsTableAttribute(Type tableType)
        {
            // With inherit set to false, an attribute placed only on a base class of the table
            // type does not count.
            if (!tableType.GetCustomAttributes(typeof(AnalyticsTableAttribute), false).Any())
                throw new Exception($"Table type {tableType} is missing the `{nameof(AnalyticsTableAttribute)} attribute`");
        }

        public static AggregatorContext SetupContext(DriverContext driverContext, IBP.IBuildPipelineDataProvider buildPipelineData)
        {
            // Tool states are worked out here once, from the same data provider the builders later
            // query.
            return new AggregatorContext(driverContext, buildPipelineData, PlayerBuildProperties.From(buildPipelineData));
        }
    }

    public class AggregatorContext
    {
        public readonly DriverContext ParentContext;
        public readonly PlayerBuildProperties PlayerBuildProperties;
        public readonly IBP.IBuildPipelineDataProvider Data;
        public readonly string BuildEventId;
        
        public AggregatorContext(DriverContext parentContext, IBP.IBuildPipelineDataProvider buildPipelineData, PlayerBuildProperties playerBuildProperties)
        {
            ParentContext = parentContext;
            Data = buildPipelineData;
            // The build event id is copied out of the options when the context is built, so later
            // changes to the options field do not reach the builders.
            BuildEventId = parentContext.Options.BuildEventId;
            PlayerBuildProperties = playerBuildProperties;
        }
    }
}
