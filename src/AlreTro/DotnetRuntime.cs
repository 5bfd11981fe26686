/*
 * Names the .NET runtime kinds; Undefined is value 0, the default.
 */
namespace AlreTro
{
    public enum DotnetRuntime
    {
        Undefined,
        Il2Cpp,
        Mono,
    }
}
