/*
 * Four root resolution strategies; UltraConservative is 0, the default for an unset value.
 */
namespace AlreTro
{
    public enum UnityRootResolutionStrategy
    {
        UltraConservative,
        LessConservative,
        RootMonoBehaviours,
        TypesInScenes
    }
}
