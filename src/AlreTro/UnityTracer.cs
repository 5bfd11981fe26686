/*
 * A linker tracer subclass with no extra behaviour, so the context's Tracer cast holds.
 */
using Mono.Linker;

namespace AlreTro
{
    public class UnityTracer : Tracer
    {
        public UnityTracer(LinkContext context) : base(context)
        {
        }
    }
}
