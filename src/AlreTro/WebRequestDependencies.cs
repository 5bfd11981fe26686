/*
 * Holds two fixed lists of assembly-qualified type names, each written as a full type name, a
 * comma and the simple name of its assembly. Both are static readonly arrays, so the fields cannot
 * be reassigned, but any caller can still write to their elements.
 */
using System;

namespace AlreTro
{
    public sealed class WebRequestDependencies
    {
        /// <summary>
        /// The short list holds only the three request creator types for HTTP, file and FTP, all
        /// from System.
        /// </summary>
        public static readonly string[] UnityProfile = new string[]
        {
            "System.Net.HttpRequestCreator, System",
            "System.Net.FileWebRequestCreator, System",
            "System.Net.FtpRequestCreator, System",
        };

        /// <summary>
        /// The long list repeats those three creators first. It then adds a URI converter, the
        /// System.Net.Configuration types, several System.ComponentModel converters, and one type
        /// from the System.Configuration assembly, the only entry outside System.
        /// </summary>
        public static readonly string[] Net20Profile = new string[]
        {
            "System.Net.HttpRequestCreator, System",
            "System.Net.FileWebRequestCreator, System",
            "System.Net.FtpRequestCreator, System",

            "System.UriTypeConverter, System",

            "System.Net.Configuration.DefaultProxySection, System",
            "System.Net.Configuration.BypassElementCollection, System",
            "System.Net.Configuration.ProxyElement, System",
            "System.Net.Configuration.ModuleElement, System",
            "System.Net.Configuration.NetSectionGroup, System",
            "System.Net.Configuration.SettingsSection, System",
            "System.Net.Configuration.Ipv6Element, System",
            "System.Net.Configuration.NetConfigurationHandler, System",
            "System.Net.Configuration.WebRequestModuleHandler, System",
            "System.Net.Configuration.WebRequestModulesSection, System",
            "System.Net.Configuration.WebRequestModuleElementCollection, System",
            "System.Net.Configuration.WebRequestModuleElement, System",
            "System.Net.Configuration.HttpWebRequestElement, System",
            "System.Net.Configuration.PerformanceCountersElement, System",
            "System.Net.Configuration.ServicePointManagerElement, System",
            "System.Net.Configuration.SocketElement, System",
            "System.Net.Configuration.WebProxyScriptElement, System",
            "System.Net.Configuration.ConnectionManagementSection, System",
            "System.Net.Configuration.ConnectionManagementElementCollection, System",

            "System.ComponentModel.CollectionConverter, System",
            "System.ComponentModel.StringConverter, System",
            "System.ComponentModel.BooleanConverter, System",
            "System.ComponentModel.Int32Converter, System",
            "System.ComponentModel.TimeSpanConverter, System",
            "System.ComponentModel.EnumConverter, System",

            "System.Configuration.ExeConfigurationHost, System.Configuration",
        };
    }
}
