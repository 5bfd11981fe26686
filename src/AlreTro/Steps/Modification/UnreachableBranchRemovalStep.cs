/*
 * Deletes code made dead by conditional forward branches whose outcome is already known. Process
 * takes the first such branch and removes the branch along with the instructions that feed its
 * condition. It then removes every instruction range that is no longer reachable, passing the
 * determined path's next instruction along with each removal. EvaluateUnreachable walks the method
 * with Inspector.Follow while refusing the branch's other paths, and CollectUnmarkedSequences
 * turns the unvisited instructions into contiguous ranges.
 */
using AlreTro.Api;
using AlreTro.Modification;
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification.Branching;
using AlreTro.Modification.Extensions;

namespace AlreTro.Steps.Modification
{
    public class UnreachableBranchRemovalStep : BaseMethodModificationStep
    {
        public override Feature AssociatedFeature => Feature.UnreachableBranchRemoval;

        protected override PassResult Process(MethodDefinition method)
        {
            var candidateForwardBranching = Inspector.BranchEvaluator.EvaluateForwardConditionalBranches()
                .Where(b => b.IsPathKnown)
                .ToArray();
            if (candidateForwardBranching.Length == 0)
                return PassResult.NoneAvailable;

            using var editor = Edit();
            foreach (var branchEvalResult in candidateForwardBranching)
            {
                var unreachableInstructions = EvaluateUnreachable(branchEvalResult);

                // Read before the removal below so the extra load instructions can still be
                // recognised inside the unreachable ranges.
                var extraInst = branchEvalResult.StackItem.ExtraInstructions;
                editor.RemoveInstructionCollection(branchEvalResult.StackItem.AllInstructions, branchEvalResult.DeterminedPath.Next);

                foreach (var unreachable in unreachableInstructions)
                {
                    var uis = unreachable;
                    // Special case to handle when the extra instructions can get attached to the next instructions by Cecil
                    if (extraInst?.Count > 0) //trim off extra instructions
                        uis = new InstructionRange(unreachable.Sequence.SkipWhile(ins => extraInst.Contains(ins)).ToArray());
                    if (!uis.Empty)
                        editor.RemoveRange(uis, branchEvalResult.DeterminedPath.Next);
                }

                // Only the first known branch is acted on in a call, even when several were found.
                return editor.Apply(); // <-- We need to return, since we dont know if it is safe at this point to modify the same body a second time
            }

            return PassResult.NoneAvailable;
        }

        InstructionRange[] EvaluateUnreachable(BranchEvaluationResult evaluationResult)
        {
            if (!evaluationResult.IsPathKnown)
                throw new ArgumentException();

            var unreachablePaths = new UnreachablePaths(evaluationResult);

            // Follow marks every instruction reached when the edges from the branch to its
            // non-chosen targets are never taken.
            HashSet<Instruction> markedInstructions = Inspector.Follow(ShouldFollow);

            return CollectUnmarkedSequences(evaluationResult.Body, markedInstructions);

            bool ShouldFollow(Instruction before, Instruction next) => !unreachablePaths.Contains(before, next);
        }

        static InstructionRange[] CollectUnmarkedSequences(MethodBody body, HashSet<Instruction> marked)
        {
            // Equal counts mean every instruction was reached, so there is nothing to remove.
            if (body.Instructions.Count == marked.Count)
                return Array.Empty<InstructionRange>();

            var sequences = new List<InstructionRange>();
            var unmarkedSequence = new List<Instruction>();
            // Walks in body order: unmarked instructions accumulate, and each marked instruction
            // closes the open run. For a body marked [y, n, n, y, n], the result is the ranges [n,
            // n] and [n], the trailing run being flushed after the loop.
            foreach (var instruction in body.Instructions)
            {
                if (!marked.Contains(instruction))
                {
                    unmarkedSequence.Add(instruction);
                    continue;
                }

                if (unmarkedSequence.Count == 0)
                    continue;
                sequences.Add(new InstructionRange(unmarkedSequence.ToArray()));
                unmarkedSequence.Clear();
            }

            if (unmarkedSequence.Count > 0)
                sequences.Add(new InstructionRange(unmarkedSequence.ToArray()));

            return sequences.ToArray();
        }

        class UnreachablePaths
        {
            readonly BranchPath[] _unreachable;

            public UnreachablePaths(BranchEvaluationResult evaluationResult)
            {
                _unreachable = UnreachablePathsFor(evaluationResult).ToArray();
            }

            public bool ShouldFollow(Instruction source, Instruction next)
            {
                return !Contains(source, next);
            }

            public bool Contains(Instruction source, Instruction next)
            {
                // An edge counts as unreachable when both its source branch and its target match
                // one of the non-determined paths.
                return _unreachable.Any(path => path.Branch == source && path.Next == next);
            }

            static IEnumerable<BranchPath> UnreachablePathsFor(BranchEvaluationResult branchEvalResult)
            {
                // For a two-way conditional branch this leaves the single path not taken.
                return branchEvalResult.BranchInstruction.AllPaths
                    .Where(p => p != branchEvalResult.DeterminedPath);
            }
        }
    }
}
