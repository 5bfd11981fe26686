/*
 * Replaces calls to trivial setter-like methods with a direct field store. Process gathers the
 * non-empty calls whose target is known and defers the method until those targets have been
 * processed themselves. For each call whose callee body is nothing but a single field store, it
 * checks the evaluated stack and swaps the call instruction for the store, widening the field's
 * visibility when required. IsModifiableCall recognises the two accepted body shapes and hands the
 * remaining checks to InlineGettersStep.IsModifiableCallCommon.
 */
using AlreTro.Api;
using AlreTro.Modification;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification.Extensions;

namespace AlreTro.Steps.Modification
{
    public class InlineSettersStep : BaseMethodModificationStep
    {
        public override Feature AssociatedFeature => Feature.InlineSetters;

        protected override PassResult Process(MethodDefinition method)
        {
            var candidateKnowableCalls = Inspector.CallEvaluator.AllNonEmptyKnowableCallsToOtherMethods().ToArray();
            if (candidateKnowableCalls.Length == 0)
                return PassResult.NoneAvailable;

            // If any callee still needs processing, the method is deferred, so the setter bodies
            // matched below are already in their final form.
            if (EnqueueUnprocessedCalls(method, candidateKnowableCalls))
                return PassResult.WaitingOnDependencies;

            using var editor = Edit();
            foreach (var knowableCall in candidateKnowableCalls)
            {
                if (IsModifiableCall(knowableCall, method, out var info))
                {
                    // EvaluateForCall yields the call instruction plus the loads that feed it; a
                    // null result means the stack could not be traced, and the call is left alone.
                    var stackItem = Inspector.StackEvaluator.EvaluateForCall(knowableCall);
                    if (stackItem == null)
                        continue;

                    if (knowableCall.Known.DeclaringType.IsValueType && knowableCall.CallInstruction.MethodResolved.DeclaringType.IsInterface)
                        continue; // <-- skip as it will not be a field that we can replace...

                    // For an instance call, the receiver's type must derive from the field's
                    // declaring type, otherwise the stfld would target a field the object does not
                    // have.
                    if (stackItem.Details.HasThis && !stackItem.Inspections.ThisType.Resolve().DerivesFrom(info.ResolvedFieldDefinition.DeclaringType))
                        continue;

                    var replacement = info.CreateReplacementMethodCallForField();

                    // All the load instructions that were loading onto the stack should remain and be fed into the stfld, so replace the method call with the stfld
                    editor.Replace(stackItem.Item, replacement.ReplacementInstruction);
                    if (stackItem.HasExtraInstructions)
                        editor.RemoveInstructionCollection(stackItem.ExtraInstructions);
                    if (replacement.MakePublic)
                        editor.MakePublic(replacement.ResolvedFieldDefinition);
                }
            }

            return editor.Apply();
        }

        bool IsModifiableCall(KnowableCallInstruction call, MethodDefinition caller, out InlineGetterReplacementData info)
        {
            info = null;

            // Together with the next check, this accepts exactly one parameter: zero and more than
            // one are both rejected.
            if (call.Known.Parameters.Count > 1)
                return false;

            if (!call.Known.HasParameters)
                return false;

            var instructions = call.Known.Body.Instructions;

            Instruction stFldInstruction = null;

            // Static form: ldarg.0 loads the only argument and stsfld stores it, 3 instructions.
            // Instance form: ldarg.0 is this, ldarg.1 the value, then stfld, 4 instructions. Any
            // other body leaves stFldInstruction null for the common check.
            if (instructions.Count == 3 && instructions[0].OpCode == OpCodes.Ldarg_0 && instructions[1].OpCode == OpCodes.Stsfld && instructions[2].OpCode == OpCodes.Ret)
                stFldInstruction = instructions[1];
            else if (instructions.Count == 4 && instructions[0].OpCode == OpCodes.Ldarg_0 && instructions[1].OpCode == OpCodes.Ldarg_1 && instructions[2].OpCode == OpCodes.Stfld && instructions[3].OpCode == OpCodes.Ret)
                stFldInstruction = instructions[2];

            return InlineGettersStep.IsModifiableCallCommon(Context, call, caller, stFldInstruction, out info);
        }
    }
}
