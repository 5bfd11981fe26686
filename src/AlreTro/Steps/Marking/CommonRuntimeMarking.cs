using Mono.Cecil;

namespace AlreTro.Steps.Marking
{
    public class CommonRuntimeMarking : BaseMarkStepExtension
    {
        public CommonRuntimeMarking(IMarkStepCallbacks callbacks): base(callbacks)
        {
        }
        
        /// <summary>
        /// Both attributes are matched by simple name in any namespace. Returning true with value
        /// true makes the decision final, so the base rule is never consulted.
        /// </summary>
        public override bool ShouldMarkCustomAttribute(CustomAttribute ca, ICustomAttributeProvider provider, out bool value)
        {
            // This is a custom attribute defined in the BCL that would only be usable on methods that are specified in the linker xml file.
            if (ca.AttributeType.Name == "MonoPInvokeCallbackAttribute")
            {
                value = true;
                return true;
            }
            
            if (ca.AttributeType.Name == "UnmanagedFunctionPointerAttribute")
            {
                value = true;
                return true;
            }

            return base.ShouldMarkCustomAttribute(ca, provider, out value);
        }
    }
}
