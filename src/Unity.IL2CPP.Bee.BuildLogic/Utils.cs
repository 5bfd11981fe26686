using System;
using System.Collections.Generic;
using System.Linq;
using NiceIO;
using Unity.IL2CPP.Api;

namespace Unity.IL2CPP.Bee.BuildLogic
{
    public static class Utils
    {
        // the linker flags given one by one, followed by those read from the flags file
        public static string[] CombineLinkerFlags(IEnumerable<string> linkerFlags, string linkerFlagsFile)
        {
            // A null or empty file name reads no file and adds no flags.
            var flagsFromFile = string.IsNullOrEmpty(linkerFlagsFile) ? Array.Empty<string>() : CompilationSettings.SplitFlags(linkerFlagsFile.ToNPath().ReadAllText());
            return linkerFlags.Concat(flagsFromFile).ToArray();
        }
    }
}
