using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Unity.Api.Attributes;

namespace Unity.IL2CPP.Api
{
    /// <summary>
    /// MacOSX build logic treats only ASan, UBSan and TSan as sanitizer builds. Sanitised and
    /// SanitisedNonDevelopment get no sanitizer flags there.
    /// </summary>
    public enum BuildConfiguration
    {
        Debug,
        Release,
        ForceOptimize,
        FastDev,
        ASan,
        UBSan,
        TSan,
        Sanitised,
        SanitisedNonDevelopment
    }

    [ContainsOptions]
    public class CompilationSettings
    {
        public BuildConfiguration Configuration;
        /// <summary>
        /// Both flag arrays default to empty rather than null, so they can be enumerated without a
        /// null check.
        /// </summary>
        public string[] CompilerFlags = Array.Empty<string>();
        public string[] LinkerFlags = Array.Empty<string>();
        [IsPath(PathKind.InputFile)]
        public string LinkerFlagsFile;
        public bool TreatWarningsAsErrors;
        public int IncrementalGCTimeSlice;
        public int DebuggerPort;
        public string RelativeDataPath = "Data";
        public bool BuildPackageForTesting;
        public string OutputFileExtension;
        public bool DontLinkCrt;
        public bool TargetBitcode;
        public bool EnableArmPacBti;

        // flags separated by white space; a quoted part may hold white space
        public static IEnumerable<string> SplitFlags(string flags) => Regex.Matches(flags, "(\"[^\"]*\"|[^\\s\"])+").Select(m => m.Value);
    }
}
