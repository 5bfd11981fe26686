/*
 * Finds the instructions that push the operands of a conditional branch or compare and turns them
 * into removable stack items. For a single-operand branch that is the instruction just before it;
 * for a two-operand branch or compare, it is the two instructions before it. Each item is paired
 * with a compare source, found by stepping back over a dup or over a matching store and load. The
 * result is unknown when the branch is targeted, or when the second operand's instruction is
 * targeted by a conditional branch.
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil.Cil;
using OpCode = Mono.Cecil.Cil.OpCode;
using AlreTro.Modification.Extensions;

namespace AlreTro.Modification.Stack
{
	internal class LegacyBranchStackEvaluator
	{
		public static LegacyStackEvaluationResult Evaluate(Instruction atPoint)
		{
			// When atPoint.Targeted() holds, no operands are attributed and the whole result is
			// unknown.
			if (atPoint.Targeted())
			{
				return LegacyStackEvaluationResult.GetUnknown();
			}

			var forRemove1 = new List<Instruction>();
			var forRemove2 = new List<Instruction>();
			forRemove1.Add(ForRemove1(atPoint));
			Instruction forRemove2Instruction = ForRemove2(atPoint);
			// Null here means a single-operand branch (brtrue, brfalse, switch), so only Value1 is
			// filled and Value2 stays null.
			if (forRemove2Instruction == null)
			{
				return new LegacyStackEvaluationResult(atPoint, CreateStackItems(forRemove1));
			}

			forRemove2.Add(forRemove2Instruction);
			// For each targeter of the second operand's pusher, the instruction before that
			// targeter is added as another source of the first operand, so Value1 can hold several
			// items.
			Instruction[] targeters = forRemove2[0].TargetedBy().ToArray();
			// A single conditional targeter is enough to make the whole result unknown.
			if (targeters.Any(b => b.IsConditionalBranch()))
			{
				return LegacyStackEvaluationResult.GetUnknown();
			}

			foreach (Instruction targeter in targeters)
			{
				forRemove1.Add(targeter.Previous);
			}

			return new LegacyStackEvaluationResult(atPoint, CreateStackItems(forRemove1), CreateStackItems(forRemove2));
		}

		/// <summary>
		/// Each item keeps the pushing instruction for removal and, for comparison, whatever
		/// TryCheatBackForCompare steps back to. A null entry yields an item whose two instructions
		/// are both null.
		/// </summary>
		private static LegacyStackItem[] CreateStackItems(IEnumerable<Instruction> forRemove)
		{
			var items = new List<LegacyStackItem>();
			foreach (var ins in forRemove)
			{
				var forCompare = TryCheatBackForCompare(ins);
				items.Add(new LegacyStackItem(ins, forCompare));
			}
			return items.ToArray();
		}

		/// <summary>
		/// Treats each operand as pushed by exactly one instruction: for ldloc.0; ldc.i4.5; bgt,
		/// the first operand comes from ldloc.0. Any opcode other than the listed branch and
		/// compare codes throws NotSupportedException.
		/// </summary>
		private static Instruction ForRemove1(Instruction operationInstruction)
		{
			switch (operationInstruction.OpCode.Code)
			{
				case Code.Brfalse_S:
				case Code.Brtrue_S:
				case Code.Brfalse:
				case Code.Brtrue:
				case Code.Switch:
					return operationInstruction.Previous;
				case Code.Beq_S:
				case Code.Bge_S:
				case Code.Bgt_S:
				case Code.Ble_S:
				case Code.Blt_S:
				case Code.Bne_Un_S:
				case Code.Bge_Un_S:
				case Code.Bgt_Un_S:
				case Code.Ble_Un_S:
				case Code.Blt_Un_S:
				case Code.Beq:
				case Code.Bge:
				case Code.Bgt:
				case Code.Ble:
				case Code.Blt:
				case Code.Bne_Un:
				case Code.Bge_Un:
				case Code.Bgt_Un:
				case Code.Ble_Un:
				case Code.Blt_Un:
				case Code.Ceq:
				case Code.Cgt:
				case Code.Cgt_Un:
				case Code.Clt:
				case Code.Clt_Un:
					return operationInstruction.Previous.Previous;
				default:
					throw new System.NotSupportedException(string.Format("Unsupported code : {0}", operationInstruction.OpCode.Code));
			}
		}

		/// <summary>
		/// Returns the pusher of the second operand, ldc.i4.5 in the same example, or null for
		/// single-operand codes. The code lists here and in ForRemove1 must stay in step.
		/// </summary>
		private static Instruction ForRemove2(Instruction operationInstruction)
		{
			switch (operationInstruction.OpCode.Code)
			{
				case Code.Brfalse_S:
				case Code.Brtrue_S:
				case Code.Brfalse:
				case Code.Brtrue:
				case Code.Switch:
					return null;

				case Code.Beq_S:
				case Code.Bge_S:
				case Code.Bgt_S:
				case Code.Ble_S:
				case Code.Blt_S:
				case Code.Bne_Un_S:
				case Code.Bge_Un_S:
				case Code.Bgt_Un_S:
				case Code.Ble_Un_S:
				case Code.Blt_Un_S:
				case Code.Beq:
				case Code.Bge:
				case Code.Bgt:
				case Code.Ble:
				case Code.Blt:
				case Code.Bne_Un:
				case Code.Bge_Un:
				case Code.Bgt_Un:
				case Code.Ble_Un:
				case Code.Blt_Un:
				case Code.Ceq:
				case Code.Cgt:
				case Code.Cgt_Un:
				case Code.Clt:
				case Code.Clt_Un:
					return operationInstruction.Previous;
				default:
					throw new System.NotSupportedException(string.Format("Unsupported code : {0}", operationInstruction.OpCode.Code));
			}
		}

		/// <summary>
		/// The load/store step is used when it moves back. Otherwise a dup step is tried, so at
		/// most one of the two steps is applied.
		/// </summary>
		private static Instruction TryCheatBackForCompare(Instruction instruction)
		{
			Instruction withLoadStore = TryCheatBackFromLoadAndStore(instruction);
			return withLoadStore != instruction ? withLoadStore : TryCheatBackFromDup(instruction);
		}

		private static Instruction TryCheatBackFromDup(Instruction instruction)
		{
			if (instruction == null)
			{
				return null;
			}
			if (instruction.Previous == null)
			{
				return instruction;
			}
			// For ldloc.0; dup, the value the dup leaves is the one ldloc.0 pushed, so ldloc.0 is
			// returned, unless the dup is targeted.
			if (instruction.OpCode.Code == Code.Dup && !instruction.Targeted())
			{
				return instruction.Previous;
			}

			return instruction;
		}

		private static Instruction TryCheatBackFromLoadAndStore(Instruction instruction)
		{
			if (instruction == null)
			{
				return null;
			}
			if (!instruction.IsLoad() || instruction.Previous == null || !instruction.Previous.IsStore())
			{
				return instruction;
			}
			// For ldc.i4.1; stloc.0; ldloc.0, where AreMatchingStoreAndLoad pairs the store and
			// load, ldc.i4.1 is returned. If any of the three instructions is targeted, the load
			// itself is kept.
			if (instruction.Previous.AreMatchingStoreAndLoad(instruction)
			    && !instruction.Targeted()
			    && !instruction.Previous.Targeted()
			    && !instruction.Previous.Previous.Targeted())
			{
				return instruction.Previous.Previous;
			}

			return instruction;
		}
	}
}
