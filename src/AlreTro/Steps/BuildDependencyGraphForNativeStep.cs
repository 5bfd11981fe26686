/*
 * Extends an existing dependency graph for Unity native code, and does nothing when no graph has
 * been built yet.
 */
namespace AlreTro.Steps
{
    public class BuildDependencyGraphForNativeStep : BaseUnityStep
    {
        protected override void Process()
        {
            Context.DependencyGraph?.BuildGraphForUnityNative();
        }
    }
}
