/*
 * A decorator that passes each reflection access report first to the wrapped recorder and then to
 * the context's analytics service, so the linker's own recording stays unchanged.
 */
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Linker;

namespace AlreTro
{
    public class UnityLoggingReflectionPatternRecorder : IReflectionPatternRecorder
    {
        private readonly UnityLinkContext _context;
        /// <summary>
        /// The recorder that was in place before this wrapper, and it is called first on every
        /// report.
        /// </summary>
        private readonly IReflectionPatternRecorder _underlying;

        public UnityLoggingReflectionPatternRecorder(UnityLinkContext context,
            IReflectionPatternRecorder underlying)
        {
            _context = context;
            _underlying = underlying;
        }

        public void RecognizedReflectionAccessPattern(IMemberDefinition source, Instruction sourceInstruction,
            IMetadataTokenProvider accessedItem)
        {
            _underlying.RecognizedReflectionAccessPattern(source, sourceInstruction, accessedItem);
            // Analytics is read from the context at call time, which is why it may be assigned
            // after this wrapper is built.
            _context.Analytics.RecognizedReflectionAccessPattern(source, sourceInstruction, accessedItem);
        }

        public void UnrecognizedReflectionAccessPattern(IMemberDefinition source, Instruction sourceInstruction,
            IMetadataTokenProvider accessedItem, string message, int messageCode)
        {
            _underlying.UnrecognizedReflectionAccessPattern(source, sourceInstruction, accessedItem, message,
                messageCode);
            // Analytics receives the message code but not the message text.
            _context.Analytics.UnrecognizedReflectionAccessPattern(source, sourceInstruction, accessedItem,
                messageCode);
        }
    }
}
