using Mono.Cecil;
using Unity.Cecil.Awesome;

namespace AlreTro.Steps.Marking
{
    /// <summary>
    /// Roots COM interop methods that the dependency walk cannot see. An imported class method
    /// roots the matching method on each imported interface it implements. A managed type that
    /// implements an interop interface roots that whole interface.
    /// </summary>
    public class ComMarking : BaseMarkStepExtension
    {
        public ComMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }

        public override void DoAdditionalMethodProcessing(MethodDefinition method)
        {
            // This applies only to COM-imported classes. Imported interfaces themselves and
            // classes without interfaces are skipped.
            if (method.DeclaringType.IsImport && !method.DeclaringType.IsInterface && method.DeclaringType.HasInterfaces)
            {
                foreach (var interfaceRef in method.DeclaringType.Interfaces)
                {
                    // Interface references that cannot be resolved are skipped rather than
                    // failing.
                    var interfaceDef = interfaceRef.InterfaceType?.Resolve();
                    if (interfaceDef != null && interfaceDef.IsImport)
                    {
                        foreach (var interfaceMethod in interfaceDef.Methods)
                        {
                            // A match needs the same name and signature, ignoring static-ness.
                            // Only the first match per interface is marked, so a second
                            // identically shaped method stays unmarked.
                            if (method.Name == interfaceMethod.Name &&
                                interfaceMethod.MethodSignaturesMatchIgnoreStaticness(method))
                            {
                                MarkMethod(interfaceMethod, UnityDependencyInfo.Todo, interfaceDef);
                                break;
                            }
                        }
                    }
                }
            }

            // The base processing runs after the interface matching, for every method.
            base.DoAdditionalMethodProcessing(method);
        }

        public override void DoAdditionalTypeProcessing(TypeDefinition type)
        {
            DoAdditionalTypeProcessingForOverriddenInteropMethods(type);
        }

        private void DoAdditionalTypeProcessingForOverriddenInteropMethods(TypeDefinition type)
        {
            // Due to a limitation in UWP/winmd and COM/cpp "casting" or QI-ing an interop type with a given interface is not an option at runtime.
            // If an interfaces needs to be resolved on an interop object, code gen will do this natively.
            // However the Overrides are created by the managed side by instantiating the "overridden" type for that interface via RCWCache.GetDCOMProxy...
            // Thus, we need to make sure bridged CCW interop methods are also rooted when the interface methods themselves are rooted
            // And that requires the magic below
            if (type.IsImport || type.IsWindowsRuntime)
                return;

            if (!type.HasMethods)
                return;

            if (type.HasInterfaces)
            {
                // MarkRequirementsForInstantiatedTypes runs at most once per type, however many
                // interop interfaces it implements.
                bool hasOverriddenInteropMethods = false;

                foreach (var interfaces in type.Interfaces)
                {
                    var interfaceTypeDef = interfaces.InterfaceType?.Resolve();
                    if (interfaceTypeDef == null)
                        continue;

                    if (interfaceTypeDef.IsImport || interfaceTypeDef.IsWindowsRuntime)
                    {
                        hasOverriddenInteropMethods = true;
                        // Every method of the interop interface is rooted, not just the ones this
                        // type implements.
                        MarkMethods(interfaceTypeDef, UnityDependencyInfo.Todo, interfaceTypeDef);
                    }
                }

                if (hasOverriddenInteropMethods)
                {
                    MarkRequirementsForInstantiatedTypes(type);
                }
            }
        }
    }
}
