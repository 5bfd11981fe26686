using Unity.Api.Attributes;

namespace Unity.Options
{
    public static class OptionsFormatter
    {
        public static string NameFor<T>(string fieldName) => NameFor(fieldName);

        /// <summary>
        /// The option name from OptionObjectsGraph is prefixed with "--". The parser compares
        /// arguments against exactly this form.
        /// </summary>
        internal static string NameFor(string fieldName) => $"--{OptionObjectsGraph.OptionNameFor(fieldName)}";
    }
}
