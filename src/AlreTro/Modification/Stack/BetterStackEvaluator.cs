using System;
using System.Linq;
using Mono.Cecil.Cil;
using AlreTro.Modification.Branching;
using AlreTro.Modification.Extensions;
using OpCode = Mono.Cecil.Cil.OpCode;

namespace AlreTro.Modification.Stack
{
	/// <summary>
	/// Walks backward from an instruction to find the stack items its operation consumed. Any
	/// result that would depend on values arriving from more than one control-flow path is reported
	/// as null instead.
	/// </summary>
	internal class BetterStackEvaluator
	{
		private readonly IBodyInspector _inspector;

		public BetterStackEvaluator(IBodyInspector inspector)
		{
			_inspector = inspector;
		}

		/// <summary>
		/// Given an instruction that would cause stack pushes/pops, get back a stack item
		/// that participated in that operation
		/// </summary>
		public DetailedStackItem Evaluate(Instruction instruction)
		{
			// Calls are routed through EvaluateForCall so that a non-call instruction never
			// reaches the call-specific result path.
			if (instruction.IsCallAny())
				return EvaluateForCall(instruction);

			StackItem result;
			if (!Evaluate(instruction, out result))
				return null;
			return (DetailedStackItem) result;
		}

		/// <returns>A single StackItem or null if couldn't accumulate items appropriately</returns>
		public BranchStackItem EvaluateForBranch(Instruction instruction)
		{
			if (!instruction.IsBranch())
				throw new ArgumentException(string.Format("{0} was not a branch instruction", instruction));
			StackItem result;
			if (!Evaluate(instruction, out result))
				return null;
			return (BranchStackItem) result;
		}

		public BranchStackItem EvaluateForBranch(BranchInstruction branchInstruction)
		{
			return EvaluateForBranch(branchInstruction.Instruction);
		}

		/// <returns>A single StackItem or null if couldn't accumulate items appropriately</returns>
		public CallStackItem EvaluateForCall(KnowableCallInstruction knowableCall)
		{
			return EvaluateForCall(knowableCall.CallInstruction.Instruction);
		}

		/// <returns>A single StackItem or null if couldn't accumulate items appropriately</returns>
		public CallStackItem EvaluateForCall(CallInstruction call)
		{
			return EvaluateForCall(call.Instruction);
		}

		/// <returns>A single StackItem or null if couldn't accumulate items appropriately</returns>
		public CallStackItem EvaluateForCall(Instruction instruction)
		{
			if (!instruction.IsCallAny())
				throw new ArgumentException(string.Format("{0} was not a call instruction", instruction));
			StackItem result;
			if (!Evaluate(instruction, out result))
				return null;
			return (CallStackItem) result;
		}

		public StackItem EvaluateLastStoreLocal(Instruction loadLocal)
		{
			if (!loadLocal.IsLoadLocal())
				throw new ArgumentException();
			var targetIndex = loadLocal.GetLoadOrStoreIndex(_inspector.Body);
			// Scans backward for the nearest store to the same local. It stops at a branch because
			// earlier stores may not be the ones that reach this load, and it returns null when
			// none is found.
			var scout = loadLocal.Previous;
			while (scout != null)
			{
				if (scout.IsStoreLocal())
				{
					var scoutIndex = scout.GetLoadOrStoreIndex(_inspector.Body);
					if (scoutIndex == targetIndex)
					{
						return Evaluate(scout);
					}
				}
				else if (scout.IsBranch())
				{
					break;
				}
				scout = scout.Previous;
			}
			return null;
		}

		/// <summary>
		/// These opcodes transfer control, are prefixes or nops, or end handlers, so they have no
		/// operand values to trace and evaluation yields null.
		/// </summary>
		private static bool IsEvaluationSupported(Instruction ins)
		{
			switch (ins.OpCode.Code)
			{
				case Code.Ret:
					return false;
				case Code.Br_S:
				case Code.Br:
					return false;
				case Code.Leave:
				case Code.Leave_S:
					return false;
				case Code.Throw:
				case Code.Rethrow:
					return false;
				case Code.Nop:
				case Code.Unaligned:
				case Code.Volatile:
				case Code.Constrained:
				case Code.Readonly:
					return false;
				case Code.Endfinally:
				case Code.Endfilter:
					return false;
				default:
					return true;
			}
		}

		/// <returns>true if evaluation was supported and found a stack item.  false otherwise</returns>
		private bool Evaluate(Instruction originalStart, out StackItem stackItem)
		{
			// An instruction that pops and is itself a branch target can receive operands from
			// several paths, so it cannot be evaluated. Note that && binds tighter than ||.
			if (!IsEvaluationSupported(originalStart) || StackCountUtils.PopCountFor(originalStart) > 0 && _inspector.Scan.IsTargeted(originalStart))
			{
				stackItem = null;
				return false;
			}

			var collectionStack = new CollectionStack(_inspector, originalStart);
			bool caught = Evaluate(collectionStack);
			if (!caught)
			{
				stackItem = null;
				return false;
			}
			stackItem = collectionStack.FinalResult;

			/* Consider:
					concreteobject (from abstraction)
					loadlocal (branch target)
				  end if

				  For legacy, we basically treated the loadlocal as a concreteobject load
				  atop what came before.  I've decided internally to avoid this condition.
				  I think the meaningful data is the loadlocal, but the defining of the stack comes
				  from the concreteobject. */
			if (stackItem.HasLoads && stackItem.LoadInstructions.Skip(1).Any(ins => _inspector.Scan.IsTargeted(ins)))
			{
				stackItem = null;
				return false;
			}
			return true;
		}

		/// <returns>true if PUSH & POP found and yielded a NEW collection result (ready to be processed elsewhere).
		/// false if the process has been satisfactorily concluded and caller should wrap things up</returns>
		private bool Evaluate(CollectionStack collectionStack)
		{
			while (true)
			{
				CollectionNeedle current = collectionStack.Needle;
				if (current.Current == null)
					throw new ArgumentNullException("Current");
				int popCount = collectionStack.Needle.PopCount;
				int pushCount = collectionStack.Needle.PushCount;

				if (collectionStack.ReadyToComplete)
				{
					if (collectionStack.CompleteCurrentCollector())
						continue;
					return true;
				}

				collectionStack.ProcessMeta();

				ExceptionHandler matchingExceptionTryEnd;
				// The runtime pushes the exception object when entering a catch handler or the
				// block after a filter's try, so no preceding instruction produced that value.
				if (NeedExceptionStackItem(current, out matchingExceptionTryEnd))
				{
					if (collectionStack.CompleteException(matchingExceptionTryEnd))
						continue;
					return true;
				}

				if (NeedToBail(collectionStack, pushCount))
					return false;

				// An instruction that pops nothing ends the backward chain.
				if (popCount == 0)
				{
					if (HandleNoPop(collectionStack, pushCount))
						continue;

					return true;
				}

				if (current.Current.IsDup())
				{
					// Dup pops one value, so one item is collected to find its single source.
					collectionStack.BeginCollector(CollectorType.Dup, 1);
				}
				else if (current.Current == collectionStack.OriginalStart)
				{
					// The starting instruction's operands are always collected, even when it
					// pushes nothing, as with a store or conditional branch.
					collectionStack.BeginCollector(CollectorType.Collect, popCount);
				}
				else if (pushCount == 0)
				{
					// A pop-only instruction such as a store adds nothing to the traced stack, so
					// its operands are consumed and skipped.
					collectionStack.BeginCollector(CollectorType.Skip, popCount);
				}
				else
				{
					collectionStack.BeginCollector(CollectorType.Collect, popCount);
				}
			}
		}

		/// <summary>
		/// Return true to continue loop.  False to complete eval.
		/// </summary>
		private bool HandleNoPop(CollectionStack collectionStack, int pushCount)
		{
			CollectionNeedle current = collectionStack.Needle;
			// A single push with no pops is a leaf value.
			if (pushCount == 1)
			{
				return collectionStack.CompleteConcrete();
			}
			if (pushCount == 0)
			{
				// A call that pops and pushes nothing leaves the stack untouched. It is skipped,
				// unless it is the start, in which case it is its own result.
				if (current.Current.IsCallAny())
				{
					if (current.Current == collectionStack.OriginalStart)
					{
						collectionStack.CompleteConcrete();
						return false;
					}
					collectionStack.SkipAndContinue();
					return true;
				}
				if (current.Current.IsNoOp())
				{
					collectionStack.SkipAndContinue();
					return true;
				}
				throw new NotImplementedEditException(string.Format("Unhandled push & pop count of 0 for {0}.  Original stack eval started with {1}",
					current.Current, collectionStack.OriginalStart));
			}
			// Any other push count with no pops, such as two, is unsupported.
			throw new NotImplementedEditException(string.Format("Push count was {0} for {1}.  Original stack eval started with {2}",
				pushCount, current.Current, collectionStack.OriginalStart));
		}

		private bool NeedExceptionStackItem(CollectionNeedle needle, out ExceptionHandler matchingHandlerStart)
		{
			if (needle.Current.Next != null && _inspector.Body.HasExceptionHandlers)
			{
				matchingHandlerStart = _inspector.Body.ExceptionHandlers.FirstOrDefault(h =>
				{
					switch (h.HandlerType)
					{
						case ExceptionHandlerType.Filter:
							return h.TryEnd == needle.Current.Next;
						case ExceptionHandlerType.Catch:
							return h.HandlerStart == needle.Current.Next;
						case ExceptionHandlerType.Finally:
						case ExceptionHandlerType.Fault:
							// Finally and fault handlers start with an empty stack, so there is no
							// item for them. Unknown handler types throw.
							return false;
						default:
							throw new ArgumentException(string.Format("Unhandled value {0}", h.HandlerType));
					}
				});
				if (matchingHandlerStart != null)
				{
					return true;
				}
			}
			matchingHandlerStart = null;
			return false;
		}

		private bool NeedToBail(CollectionStack collectionStack, int pushCount)
		{
			// The start itself is never bailed on, even when it is a branch.
			if (collectionStack.Needle.Current == collectionStack.OriginalStart)
				return false;

			// If we might be dealing with flow that begins from a target, we should bail.  there are exceptions, like "ldloc; ldloc; beq"
			// but we don't currently feel the need to support it.
			if (collectionStack.Needle.Current.IsBranch() || collectionStack.Needle.Shifted.IsBranch())
				return true;

			switch (collectionStack.Needle.Current.OpCode.Code)
			{
				case Code.Throw:
				case Code.Rethrow:
					return true;
			}

			// Only dup may push more than one value. Other multi-push results cannot be split into
			// single items.
			if (pushCount > 1 && !collectionStack.Needle.Current.IsDup())
				return true;

			return false;
		}
	}
}
