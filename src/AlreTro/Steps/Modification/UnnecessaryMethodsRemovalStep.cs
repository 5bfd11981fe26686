/*
 * Shared base for steps that delete whole calls together with the instructions that load their
 * arguments. Process picks known callees, other than the method itself, that pass IsBlackListed
 * and the subclass's IsPotentialCandidate, and defers until those callees are processed. It then
 * asks the subclass which calls to drop and removes the first one whose loads have no side
 * effects.
 */
using Mono.Cecil;
using AlreTro.Api;
using AlreTro.Modification;
using System.Linq;

namespace AlreTro.Steps.Modification
{
    public abstract class UnnecessaryMethodsRemovalStep : BaseMethodModificationStep
    {
        protected abstract KnowableCallInstruction[] GetRemovableCalls(KnowableCallInstruction[] candidateKnowableCalls);
        protected abstract bool IsPotentialCandidate(MethodDefinition caller, MethodDefinition candidate);

        protected override PassResult Process(MethodDefinition method)
        {
            // Excluding c.Known == method keeps a recursive call from being treated as removable.
            var candidateKnowableCalls = Inspector.CallEvaluator.AllKnowableCalls()
                .Where(c => c.Known != method && !IsBlackListed(method, c.Known) && IsPotentialCandidate(method, c.Known))
                .ToArray();
            if (candidateKnowableCalls.Length == 0)
                return PassResult.NoneAvailable;

            if (EnqueueUnprocessedCalls(method, candidateKnowableCalls))
                return PassResult.WaitingOnDependencies;

            // AllowedToRemoveCall is applied after the subclass filter, so both must accept a
            // call.
            KnowableCallInstruction[] removableCalls = GetRemovableCalls(candidateKnowableCalls)
                .Where(c => AllowedToRemoveCall(c))
                .ToArray();
            using var editor = Edit();
            foreach (var removableCall in removableCalls)
            {
                var stackItem = Inspector.StackEvaluator.EvaluateForCall(removableCall);

                if (stackItem == null)
                    continue;

                // If a jump lands on one of the loads after the first, removing the sequence would
                // leave that jump without its target, so the call is kept.
                if (!stackItem.Inspections.LoadInstructionOtherThanFirstIsTargeted)
                {
                    if (stackItem.Inspections.AnyParameterCouldHaveSideEffects)
                        continue;
                    if (stackItem.Inspections.ThisCouldHaveSideEffects)
                        continue;

                    // Each argument and the receiver must trace back to a concrete instruction;
                    // otherwise AllInstructions would miss part of what was pushed, and removing
                    // it would unbalance the stack.
                    if (stackItem.Details.AnyParameterDoesNotHaveInstruction)
                        continue;
                    if (stackItem.Details.ThisHasNoInstruction)
                        continue;

                    editor.RemoveInstructionCollection(stackItem.AllInstructions);
                    return editor.Apply(); // <-- We need to return, since we dont know if it is safe at this point to modify the same body a second time
                }
            }

            return PassResult.NoneAvailable;
        }

        protected virtual bool IsBlackListed(MethodDefinition caller, MethodDefinition callee)
        {
            // Just ignore these cases for now, could be expanded on later
            if (caller.Name == ".ctor" && callee.Name == ".ctor")
                return true;

            return false;
        }
    }
}
