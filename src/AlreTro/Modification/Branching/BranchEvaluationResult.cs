/*
 * Holds a branch instruction of a method body together with the legacy stack evaluation made for
 * it and the path chosen for it. A null DeterminedPath marks the path as unknown, which
 * IsPathKnown and ToString both rely on.
 */
using Mono.Cecil.Cil;
using AlreTro.Modification.Branching.Scanner;
using AlreTro.Modification.Stack;

namespace AlreTro.Modification.Branching
{
	[System.Diagnostics.DebuggerDisplay("{BranchInstruction} {DeterminedPath}")]
	public class BranchEvaluationResult
	{
		public readonly MethodBody Body;
		public readonly LegacyStackEvaluationResult StackEvaluation;
		public readonly BranchInstruction BranchInstruction;
		public readonly BranchPath DeterminedPath;

		public BranchEvaluationResult(MethodBody body, BranchInstruction branch, LegacyStackEvaluationResult stackEvaluation, BranchPath determinedPath)
		{
			Body = body;
			BranchInstruction = branch;
			StackEvaluation = stackEvaluation;
			DeterminedPath = determinedPath;
		}

		public bool IsPathKnown
		{
			get { return DeterminedPath != null; }
		}

		public override string ToString()
		{
			// A known path prints only the path. An unknown one prints the branch instruction
			// followed by "=>Unknown".
			if (IsPathKnown)
				return string.Format("{0}", DeterminedPath);
			return string.Format("{0}=>Unknown", BranchInstruction);
		}
	}
}
