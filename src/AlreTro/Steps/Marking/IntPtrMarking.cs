/*
 * For each processed type whose namespace begins with UnityEngine or UnityEditor, marks every
 * IntPtr field of that type and, recursively, of all its nested types, so such fields are kept
 * even when no code reads them.
 */
using Mono.Cecil;

namespace AlreTro.Steps.Marking
{
    public class IntPtrMarking : BaseMarkStepExtension
    {
        public IntPtrMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }

        public override void DoAdditionalTypeProcessing(TypeDefinition type)
        {
            if (!IsInUnityNamespace(type))
                return;

            PreserveIntPtrFieldsInType(type);
        }

        private void PreserveIntPtrFieldsInType(TypeDefinition type)
        {
            PreserveAllIntPtrFields(type);

            foreach (var nested in type.NestedTypes)
            {
                // Nested types are reached through their enclosing type, so they never go through
                // the namespace check themselves.
                PreserveIntPtrFieldsInType(nested);
            }
        }

        private void PreserveAllIntPtrFields(TypeDefinition type)
        {
            foreach (var field in type.Fields)
            {
                if (field.FieldType.MetadataType == MetadataType.IntPtr)
                    MarkField(field, UnityDependencyInfo.Todo);
            }
        }

        private bool IsInUnityNamespace(TypeDefinition type)
        {
            // This is a plain prefix test, so a namespace like UnityEngineX also matches.
            return type.Namespace.StartsWith("UnityEngine") || type.Namespace.StartsWith("UnityEditor");
        }
    }
}
