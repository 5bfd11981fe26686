/*
 * Picks conversion only, compilation only, or both, with compilation going through either the old
 * build code or a native program.
 */
namespace Unity.IL2CPP.Bee.IL2CPPExeCompileCppBuildProgram.Data
{
    public enum Mode
    {
        OnlyConvert,
        ConvertAndCompileThroughOldBuildcode,
        ConvertAndCompileThroughNativeProgram,
        OnlyCompileThroughNativeProgram,
    }
}
