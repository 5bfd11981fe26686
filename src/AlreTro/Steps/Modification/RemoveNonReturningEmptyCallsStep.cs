/*
 * Strips calls to void methods whose bodies are empty, reusing the removal logic of
 * UnnecessaryMethodsRemovalStep: IsPotentialCandidate limits callees to void return types, and
 * GetRemovableCalls keeps only the calls whose callee has EmptyBody.
 */
using Mono.Cecil;
using AlreTro.Api;
using AlreTro.Modification;
using System.Linq;
using Unity.Cecil.Awesome;
using AlreTro.Modification.Extensions;

namespace AlreTro.Steps.Modification
{
    public class RemoveNonReturningEmptyCallsStep : UnnecessaryMethodsRemovalStep
    {
        public override Feature AssociatedFeature => Feature.RemoveNonReturningEmptyCalls;
        protected override KnowableCallInstruction[] GetRemovableCalls(KnowableCallInstruction[] candidateKnowableCalls)
        {
            return candidateKnowableCalls.Where(c => c.Known.EmptyBody()).ToArray();
        }

        protected override bool IsPotentialCandidate(MethodDefinition caller, MethodDefinition candidate)
        {
            return candidate.ReturnType.IsVoid();
        }
    }
}
