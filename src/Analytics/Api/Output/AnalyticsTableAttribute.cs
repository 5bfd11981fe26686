using System;
using System.Reflection;

namespace Analytics.Api.Output
{
    [AttributeUsage(AttributeTargets.Class)]
    public class AnalyticsTableAttribute : Attribute
    {
        public int Version { get; }

        public AnalyticsTableAttribute(int version)
        {
            Version = version;
        }

        /// <summary>
        /// Throws NullReferenceException when T lacks the attribute, because GetCustomAttribute
        /// then returns null.
        /// </summary>
        public static int GetTableVersionNumber<T>() => typeof(T).GetCustomAttribute<AnalyticsTableAttribute>().Version;
    }
}
