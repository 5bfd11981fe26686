/*
 * Strips calls to void mscorlib methods declared under System.Threading, System.Diagnostics or
 * Microsoft.CodeAnalysis, using the shared removal logic of UnnecessaryMethodsRemovalStep.
 */
using Mono.Cecil;
using AlreTro.Api;
using AlreTro.Modification;
using System.Linq;
using Unity.Cecil.Awesome;

namespace AlreTro.Steps.Modification
{
    public class RemoveUnusedMscorlibCallsStep : UnnecessaryMethodsRemovalStep
    {
        public override Feature AssociatedFeature => Feature.RemoveUnusedMscorlibCalls;

        protected override KnowableCallInstruction[] GetRemovableCalls(KnowableCallInstruction[] candidateKnowableCalls)
        {
            // The match is a prefix test on the declaring type's full name, so nested namespaces
            // such as System.Threading.Tasks also qualify, while the assembly name must be exactly
            // mscorlib.
            return candidateKnowableCalls.Where(c =>
                    c.Known.DeclaringType.Module.Assembly.Name.Name == "mscorlib" && (
                        c.Known.DeclaringType.FullName.StartsWith("System.Threading") ||
                        c.Known.DeclaringType.FullName.StartsWith("System.Diagnostics") ||
                        c.Known.DeclaringType.FullName
                            .StartsWith("Microsoft.CodeAnalysis")
                    )
            ).ToArray();
        }

        protected override bool IsPotentialCandidate(MethodDefinition caller, MethodDefinition candidate)
        {
            return candidate.ReturnType.IsVoid();
        }
    }
}
