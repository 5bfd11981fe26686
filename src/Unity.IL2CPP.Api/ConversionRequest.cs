using System.Collections.Generic;
using Unity.Api.Attributes;

namespace Unity.IL2CPP.Api
{
    [ContainsOptions]
    public class ConversionRequest
    {
        /// <summary>
        /// This is a list, so one request can name several input assemblies.
        /// </summary>
        [IsPath(PathKind.InputFile)]
        public List<string> Assembly;
        [IsPath(PathKind.OutputDirectory)]
        public string Generatedcppdir;
        [IsPath(PathKind.OutputDirectory)]
        public string SymbolsFolder;
    }
}
