/*
 * Extends the stack evaluation result for a call instruction by splitting the call's loaded stack
 * items into the receiver and the argument list. It also picks out a constrained. prefix from the
 * item's meta instructions. The constructor does this split once; the properties then read This,
 * Parameters and _constraint, treating null as absent, and ask the inspector's SideEffectEvaluator
 * and Scan about them. GetUnknown yields a failed result whose This, Parameters and constraint all
 * stay null.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Unity.IL2CPP.Portability;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace AlreTro.Modification.Stack
{
    public class StackEvaluationResultForCall : StackEvaluationResult
    {
        public readonly CallInstruction CallInstruction;

        public readonly ReadOnlyCollection<StackItem> Parameters;
        public readonly StackItem This;

        private readonly TypeReference _thisType;
        private readonly Instruction _constraint;

        /// <summary>
        /// Failed form: only the call is stored, so HasThis, HasParameters and HasConstraint are
        /// false.
        /// </summary>
        private StackEvaluationResultForCall(IBodyInspector inspector, CallInstruction callInstruction) : base(inspector, callInstruction.Instruction)
        {
            CallInstruction = callInstruction;
        }

        public StackEvaluationResultForCall(IBodyInspector inspector, CallInstruction callInstruction, StackItem callStackItem, TypeReference thisType) : base(inspector, callInstruction.Instruction, callStackItem)
        {
            CallInstruction = callInstruction;
            // For an instance method the first load is the receiver. For example, Loads [obj, a,
            // b] gives This = obj and Parameters = [a, b].
            if (callInstruction.Method.HasThis)
                This = callStackItem.Loads[0];

            // A method without parameters leaves Parameters null, which HasParameters and the
            // parameter queries read as none.
            if (callInstruction.Method.HasParameters)
            {
                if (callInstruction.Method.HasThis)
                {
                    // The receiver is skipped and the rest is copied into a new read-only
                    // collection; a static method uses Loads as it is.
                    Parameters = callStackItem.Loads.Skip(1).ToArray().AsReadOnlyPortable();
                }
                else
                {
                    Parameters = callStackItem.Loads;
                }
            }

            _thisType = thisType;
            var metaInstructions = callStackItem.MetaInstructions;
            if (metaInstructions == null)
                _constraint = null;
            else
                _constraint = metaInstructions.FirstOrDefault(ins => ins.OpCode.Code == Code.Constrained);
        }

        public Instruction CallInstructionItself { get { return  CallInstruction.Instruction; } }

        public bool HasThis
        {
            get { return This != null; }
        }

        public bool HasParameters
        {
            get { return Parameters != null; }
        }

        public bool HasConstraint
        {
            get { return _constraint != null; }
        }

        public bool HasMetaInstructions
        {
            get { return StackItem.HasMetaInstructions; }
        }

        public TypeReference ThisType
        {
            get { return _thisType; }
        }

        public TypeReference ConstraintType
        {
            get
            {
                if (_constraint == null)
                    return null;

                // The operand is cast with as, so a non-TypeReference operand also yields null.
                return _constraint.Operand as TypeReference;
            }
        }

        public bool AnyParameterCouldHaveSideEffects
        {
            get
            {
                if (Parameters == null)
                    return false;
                return Parameters.Any(_inspector.SideEffectEvaluator.CouldHaveSideEffects);
            }
        }

        public bool AnyParameterDoesNotHaveInstruction
        {
            get
            {
                // Returns false for a call without parameters. Otherwise it is true if any
                // argument's stack item carries no instruction.
                if (Parameters == null)
                    return false;
                return Parameters.Any(p => !p.HasInstruction);
            }
        }

        public bool ThisCouldHaveSideEffects
        {
            get
            {
                if (This == null)
                    return false;
                return _inspector.SideEffectEvaluator.CouldHaveSideEffects(This);
            }
        }

        public bool ThisHasNoInstruction
        {
            get
            {
                if (This == null)
                    return false;
                return !This.HasInstruction;
            }
        }

        public bool ParameterInstructionOtherThanFirstIsTargeted
        {
            get
            {
                // Instructions of all parameters are flattened in order, and only the very first
                // of them is excluded, not the first of each parameter.
                return AllParameterInstructions.Skip(1).Any(ins => _inspector.Scan.IsTargeted(ins));
            }
        }

        public IEnumerable<Instruction> AllParameterInstructions
        {
            get
            {
                if (HasParameters)
                {
                    foreach (var parameter in Parameters)
                    {
                        foreach (var ins in parameter.AllInstructions)
                        {
                            yield return ins;
                        }
                    }
                }
            }
        }

        public IEnumerable<Instruction> AllThisInstructions
        {
            get
            {
                if (HasThis)
                {
                    foreach (var ins in This.AllInstructions)
                    {
                        yield return ins;
                    }
                }
            }
        }

        public IEnumerable<Instruction> MetaInstructions
        {
            get { return StackItem.MetaInstructions; }
        }

        public IEnumerable<Instruction> CallPlusMetaInstructions
        {
            get
            {
                if (StackItem.HasMetaInstructions)
                {
                    foreach (var ins in StackItem.MetaInstructions)
                    {
                        yield return ins;
                    }
                }

                // Meta instructions are yielded before the item's own instruction, StackItem.Item.
                yield return StackItem.Item;
            }
        }

        public IEnumerable<StackItem> AllLoads
        {
            get
            {
                // Yields the receiver first, then each argument in Parameters order.
                if (HasThis)
                    yield return This;

                if (HasParameters)
                {
                    foreach (var parameter in Parameters)
                    {
                        yield return parameter;
                    }
                }
            }
        }

        /// <summary>
        /// Builds the failed form through the private constructor. StackItem and the members that
        /// read it throw on this result.
        /// </summary>
        public static StackEvaluationResultForCall GetUnknown(IBodyInspector inspector, CallInstruction callInstruction)
        {
            return new StackEvaluationResultForCall(inspector, callInstruction);
        }
    }
}
