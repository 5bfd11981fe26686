/*
 * Undefined is 0, so an unset LinkRequest.Dotnetruntime holds it.
 */
namespace AlreTro.Api
{
    public enum DotnetRuntime
    {
        Undefined,
        Il2Cpp,
        Mono,
    }
}
