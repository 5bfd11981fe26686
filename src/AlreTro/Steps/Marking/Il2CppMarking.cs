using System.Linq;
using Mono.Cecil;
using Mono.Linker;
using Unity.Cecil.Awesome;

namespace AlreTro.Steps.Marking
{
    /// <summary>
    /// Keeps IL2CPP-specific attributes and a System.Uri constructor that the normal mark step
    /// would strip.
    /// </summary>
    public class Il2CppMarking : BaseMarkStepExtension
    {
        public Il2CppMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }

        public override bool ShouldMarkCustomAttribute(CustomAttribute ca,
            ICustomAttributeProvider provider, out bool value)
        {
            // These custom attributes are defined in il2cpp (not the BCL).
            // They need to be included in the linked assemblies in order to avoid a linker warning (clutters build logs).
            // They can also contain value that are used later on in the build.
            if (ca.AttributeType.Namespace == "Unity.IL2CPP.CompilerServices")
            {
                // Il2CppGenerateIntoOwnCppFileAttribute is kept here but is not in the top-level
                // list below.
                if (ca.AttributeType.Name == "Il2CppSetOptionAttribute" ||
                    ca.AttributeType.Name == "Il2CppEagerStaticClassConstructionAttribute" ||
                    ca.AttributeType.Name == "Il2CppGenerateIntoOwnCppFileAttribute")
                {
                    value = true;
                    return true;
                }
            }

            // ContextStaticAttribute is dropped (value false) only when KeepUsedAttributeTypesOnly
            // is set. Returning true stops the base rule from keeping it.
            if (Context.KeepUsedAttributeTypesOnly &&
                ca.AttributeType.Name == "ContextStaticAttribute" &&
                ca.AttributeType.Namespace == "System")
            {
                // Factor out in this step for potential dll reloading use cases
                value = false;
                return true;
            }

            if (ca.AttributeType.Name == "NativePInvokeCallbackAttribute")
            {
                value = true;
                return true;
            }

            return base.ShouldMarkCustomAttribute(ca, provider, out value);
        }
        
        public override void DoAdditionalTypeProcessing(TypeDefinition type)
        {
            // This only applies to System.Uri from the assembly named System. A Uri type defined
            // elsewhere is not rooted.
            if (!type.FullNameEquals("System", "Uri"))
                return;
            
            if (type.Module.Assembly.Name.Name != "System")
                return;
                
            // SingleOrDefault throws if more than one constructor takes a single string.
            var constructor = type.Methods.SingleOrDefault(m => m.IsConstructor && m.Parameters.Count == 1 && m.Parameters[0].ParameterType.MetadataType == MetadataType.String);
            if (constructor != null)
            {
                // if mark step doesn't see a use of this private constructor, it will do the right thing and strip it.
                // however, startup of il2cpp on android requires this, so root it here.
                MarkMethod(constructor, DependencyInfo.Unspecified, type);
            }

            base.DoAdditionalTypeProcessing(type);
        }

        public override bool ShouldMarkTopLevelCustomAttribute(CustomAttribute attribute, ICustomAttributeProvider provider, MethodDefinition resolvedConstructor, out bool value)
        {
            // These custom attributes are defined in il2cpp (not the BCL).
            // They need to be included in the linked assemblies in order to avoid a linker warning (clutters build logs).
            // They can also contain value that are used later on in the build.
            if (attribute.AttributeType.Namespace == "Unity.IL2CPP.CompilerServices")
            {
                // Only these two are forced for top-level attributes. Everything else follows the
                // base rule.
                if (attribute.AttributeType.Name == "Il2CppSetOptionAttribute" ||
                    attribute.AttributeType.Name == "Il2CppEagerStaticClassConstructionAttribute")
                {
                        value = true;
                        return true;
                }
            }
            
            return base.ShouldMarkTopLevelCustomAttribute(attribute, provider, resolvedConstructor, out value);
        }
    }
}
