using Bee.NativeProgramSupport;
using Unity.IL2CPP.Api;

namespace Unity.IL2CPP.Bee.BuildLogic
{
    public class CompilationRequestConfiguration : NativeProgramConfiguration
    {
        public CompilationSettings CompilationSettings { get; }
        public SettingsForConversionAndCompilation SettingsForConversionAndCompilation { get; }
        /// <summary>
        /// Computed from the tool chain on each read, not stored; a null ToolChain or Platform
        /// throws here.
        /// </summary>
        public string PlatformName => ToolChain.Platform.Name;

        /// <summary>
        /// The base code-gen is chosen from compilationSettings.Configuration, so
        /// compilationSettings must not be null.
        /// </summary>
        public CompilationRequestConfiguration(CompilationSettings compilationSettings, ToolChain toolChain, SettingsForConversionAndCompilation settingsForConversionAndCompilation, bool lumpRuntime)
            : base(BeeCodeGens.For(compilationSettings.Configuration), toolChain, lumpRuntime)
        {
            CompilationSettings = compilationSettings;
            SettingsForConversionAndCompilation = settingsForConversionAndCompilation;
        }
    }
}
