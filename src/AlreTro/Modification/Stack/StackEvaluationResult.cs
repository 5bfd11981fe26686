/*
 * Wraps the outcome of evaluating the evaluation stack at one IL instruction. A result is either
 * failed, holding only the instruction, or successful, also holding the StackItem built for it.
 * The derived queries pass the item's instructions to the inspector's SideEffectEvaluator and
 * Scan.
 */
using System;
using System.Linq;
using Mono.Cecil.Cil;

namespace AlreTro.Modification.Stack
{
    public class StackEvaluationResult
    {
        public readonly Instruction Instruction;

        protected readonly IBodyInspector _inspector;
        private readonly StackItem _stackItem;
        private readonly bool _failed;

        /// <summary>
        /// Builds a failed result. The stack item stays null, so StackItem throws on this instance.
        /// Reached through CreateFailed and derived types.
        /// </summary>
        protected StackEvaluationResult(IBodyInspector inspector, Instruction instruction)
        {
            _failed = true;
            _inspector = inspector;
            Instruction = instruction;
        }

        public StackEvaluationResult(IBodyInspector inspector, Instruction instruction, StackItem item)
        {
            _failed = false;
            _inspector = inspector;
            Instruction = instruction;
            _stackItem = item;
        }

        public bool Failed
        {
            get { return _failed; }
        }

        public StackItem StackItem
        {
            get
            {
                if (_failed)
                    throw new InvalidOperationException("Property is not valid to use when evaluation failed");
                return _stackItem;
            }
        }

        public bool LoadCouldHaveSideEffects
        {
            get
            {
                if (!_stackItem.HasLoads)
                    return false;
                return _stackItem.Loads.Any(_inspector.SideEffectEvaluator.CouldHaveSideEffects);
            }
        }

        public bool LoadInstructionOtherThanFirstIsTargeted
        {
            get
            {
                // Skip(1) leaves out the first load instruction, so only later ones are tested
                // against Scan.IsTargeted. With zero or one load instruction the answer is false.
                return AllLoadInstructions.Skip(1).Any(ins => _inspector.Scan.IsTargeted(ins));
            }
        }

        public bool InstructionOtherThanFirstIsTargeted
        {
            get
            {
                // Same test over every instruction of the item rather than only its loads. It goes
                // through StackItem, so it throws on a failed result.
                return AllInstructions.Skip(1).Any(ins => _inspector.Scan.IsTargeted(ins));
            }
        }

        public System.Collections.Generic.IEnumerable<Instruction> AllLoadInstructions
        {
            get
            {
                if (!_stackItem.HasLoads)
                    return Enumerable.Empty<Instruction>();

                return StackItem.LoadInstructions;
            }
        }

        public System.Collections.Generic.IEnumerable<Instruction> AllInstructions
        {
            get
            {
                return StackItem.AllInstructions;
            }
        }

        internal static StackEvaluationResult CreateFailed(IBodyInspector inspector, Instruction instruction)
        {
            return new StackEvaluationResult(inspector, instruction);
        }
    }
}
