/*
 * Builds the dependency graph from marked types only once and stores it on the context for later
 * steps.
 */
using AlreTro.MethodGraph;

namespace AlreTro.Steps
{
    public class BuildDependencyGraphStep : BaseUnityStep
    {
        protected override void Process()
        {
            if (Context.DependencyGraph == null)
            {
                Context.DependencyGraph = new DependencyGraph(Context);
                Context.DependencyGraph.BuildGraph( t => Annotations.IsMarked(t));
            }
        }
    }
}
