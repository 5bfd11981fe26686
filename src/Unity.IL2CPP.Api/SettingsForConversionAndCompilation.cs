using Unity.Api.Attributes;

namespace Unity.IL2CPP.Api
{
    [ContainsOptions]
    public class SettingsForConversionAndCompilation
    {
        [IsPath(PathKind.OutputDirectory)]
        public string DataFolder;
        public string Dotnetprofile;
        public bool DevelopmentMode;
        public bool EnableDebugger;
        public bool DebuggerOff;
        public bool WriteBarrierValidation;
        public bool EnableTinyDiagnostics;
        /// <summary>
        /// MacOSX build logic uses this to add the google-benchmark include directory and to link
        /// its static library.
        /// </summary>
        public bool GoogleBenchmark;
        public bool EnableReload;
        public bool StaticLibIl2Cpp;
        [IsPath(PathKind.InputFile)]
        public string ExternalLibIl2Cpp;
        public bool GenerateUsymFile;
        [IsPath(PathKind.InputFile)]
        public string UsymtoolPath;
        public bool ProfilerReport;
        [IsPath(PathKind.OutputFile)]
        public string ProfilerOutputFile;
    }
}
