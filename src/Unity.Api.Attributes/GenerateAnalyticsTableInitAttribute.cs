/*
 * Assembly-level attribute naming a table assembly, plus destination and data table types, for
 * generated table initialisation.
 */
using System;

namespace Unity.Api.Attributes
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public class GenerateAnalyticsTableInitAttribute : Attribute
    {
        public GenerateAnalyticsTableInitAttribute(string tableAssemblyName, Type destinationTableType, Type dataTableType) {}
    }
}
