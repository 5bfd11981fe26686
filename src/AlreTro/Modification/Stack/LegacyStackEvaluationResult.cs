/*
 * Holds the operand items found for one branch or compare instruction: Value1 for the first
 * operand and Value2 for the second. Value2 is null for single-operand branches. GetUnknown
 * instead returns a marker with no instruction or values.
 */
using Mono.Cecil.Cil;
using AlreTro.Modification.Extensions;

namespace AlreTro.Modification.Stack
{
	public class LegacyStackEvaluationResult
	{
		public readonly Instruction Instruction;

		public readonly LegacyStackItem[] Value1;
		public readonly LegacyStackItem[] Value2;

		public readonly bool Unknown;

		/// <summary>
		/// Only GetUnknown uses this constructor. Instruction, Value1 and Value2 stay null, so
		/// Unknown has to be checked before reading them.
		/// </summary>
		private LegacyStackEvaluationResult()
		{
			Unknown = true;
		}

		public LegacyStackEvaluationResult(Instruction instruction, LegacyStackItem[] value1) : this(instruction, value1, null)
		{
		}

		public LegacyStackEvaluationResult(Instruction instruction, LegacyStackItem[] value1, LegacyStackItem[] value2)
		{
			if (instruction == null)
				throw new System.ArgumentNullException("instruction");
			if (value1 == null)
				throw new System.ArgumentNullException("value1");

			Instruction = instruction;
			Value1 = value1;
			Value2 = value2;
		}

		public static LegacyStackEvaluationResult GetUnknown()
		{
			return new LegacyStackEvaluationResult();
		}

		public bool HasMultipleValues
		{
			// For a null Value2 the lifted comparison is false, so only Value1 decides.
			get { return !Unknown && (Value1.Length > 1 || Value2?.Length > 1); }
		}

		public bool Pops2OrMore
		{
			get { return Instruction.OpCode.StackBehaviourPop.StackCount() >= 2; }
		}
	}

	/// <summary>
	/// ForRemove is the instruction that pushed the operand. ForCompare is where
	/// TryCheatBackForCompare stepped back to, and it equals ForRemove when no step applied.
	/// </summary>
	public class LegacyStackItem
	{
		public readonly Instruction ForRemove;
		public readonly Instruction ForCompare;

		public LegacyStackItem(Instruction remove, Instruction compare)
		{
			ForRemove = remove;
			ForCompare = compare;
		}
	}
}
