namespace Unity.IL2CPP.Api
{
    /// <summary>
    /// What one il2cpp invocation is asked to do; written as its command line by OptionObjectsGraph.
    /// </summary>
    public class Il2CppCommandLineArguments
    {
        /// <summary>
        /// Each stage has its own flag, so one invocation can ask for conversion, compilation or
        /// both.
        /// </summary>
        public bool ConvertToCpp;
        public bool CompileCpp;

        public ConversionRequest ConversionRequest { get; set; }
        public CompilationRequest CompilationRequest { get; set; }
        public SettingsForConversionAndCompilation SettingsForConversionAndCompilation { get; set; }
    }
}
