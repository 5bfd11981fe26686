using Unity.Api.Attributes;

namespace Unity.IL2CPP.Api
{
    [ContainsOptions]
    public class CompilationRequest
    {
        public string Platform;
        public string Architecture;
        [IsPath(PathKind.OutputFile)]
        public string Outputpath;
        [IsPath(PathKind.NeitherInputNorOutput)]
        public string ToolChainPath;
        [IsPath(PathKind.NeitherInputNorOutput)]
        public string SysrootPath;
        public bool TargetIsSimulator;
        public bool UseDependenciesToolChain;
        public bool DisableRuntimeLumping;
        public bool DontDeployBaselib;

        /// <summary>
        /// Starts as a new CompilationSettings, so Settings is non-null unless a caller assigns
        /// null to it.
        /// </summary>
        public CompilationSettings Settings { get; set; } = new CompilationSettings();
    }
}
