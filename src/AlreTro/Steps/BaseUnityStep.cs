/*
 * Gives linker steps typed access to the Unity link context and its annotation store.
 */
using Mono.Linker.Steps;

namespace AlreTro.Steps
{
    public abstract class BaseUnityStep : BaseStep
    {
        public UnityLinkContext Context => (UnityLinkContext)base.Context;
        public UnityAnnotationStore Annotations => Context.Annotations;
    }
}
