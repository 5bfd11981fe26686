/*
 * Groups the inputs for one build run: a Mode that picks which steps run, plus environment data,
 * conversion and compilation requests, and settings shared by both.
 */
using Unity.IL2CPP.Api;

namespace Unity.IL2CPP.Bee.IL2CPPExeCompileCppBuildProgram.Data
{
    public class IL2CPPExeBuildProgramData
    {
        public Mode Mode;
        public EnvironmentData EnvironmentData;
        public CompilationRequest CompilationRequest;
        public ConversionRequest ConversionRequest;
        public SettingsForConversionAndCompilation SettingsForConversionAndCompilation;
    }
}
