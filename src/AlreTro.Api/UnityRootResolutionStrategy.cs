/*
 * Undefined is 0, so an unset LinkRequest.UnityRootStrategy reads Undefined.
 */
namespace AlreTro.Api
{
    public enum UnityRootResolutionStrategy
    {
        Undefined,
        AllNonEngineAndNonClassLibraries,
        UltraConservative,
        LessConservative,
        RootMonoBehaviours,
        TypesInScenes,
    }
}
