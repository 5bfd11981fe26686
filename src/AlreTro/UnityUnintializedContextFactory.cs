/*
 * The factory the context gives its base, so the base builds the annotation store and tracer
 * subclasses that the context's typed properties cast to.
 */
using Mono.Linker;

namespace AlreTro
{
    class UnityUnintializedContextFactory : UnintializedContextFactory
    {
        public override AnnotationStore CreateAnnotationStore(LinkContext context)
        {
            // Assumes the context is a UnityLinkContext; any other context makes this cast throw.
            return new UnityAnnotationStore((UnityLinkContext)context);
        }

        public override Tracer CreateTracer(LinkContext context)
        {
            return new UnityTracer(context);
        }
    }
}
