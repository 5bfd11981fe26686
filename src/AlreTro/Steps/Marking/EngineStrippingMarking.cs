using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Linker;
using Mono.Linker.Dataflow;
using NiceIO;
using Unity.Cecil.Awesome;
using AlreTro.EngineStripping;
using AlreTro.Modification.Extensions;

namespace AlreTro.Steps.Marking
{
    /// <summary>
    /// Decides which engine modules survive stripping. It marks each module a kept type or member
    /// belongs to, plus that module's references and its RequiredByNative members. It also
    /// registers the native type hierarchy those kept types need.
    /// </summary>
    public class EngineStrippingMarking : BaseMarkStepExtension
    {
        public EngineStrippingMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }


        /// <summary>
        /// These sets make each module, type and property do its work only once. That is what stops
        /// the recursive marking below from cycling.
        /// </summary>
        private readonly HashSet<PropertyDefinition> _markedProperties = new HashSet<PropertyDefinition>();
        private readonly HashSet<EngineModule> _processedModules = new HashSet<EngineModule>();
        private readonly HashSet<ICustomAttributeProvider> _noFurtherProcessingNeeded = new HashSet<ICustomAttributeProvider>();
        private readonly HashSet<TypeDefinition> _typesProcessedForNative = new HashSet<TypeDefinition>();

        public override void Initialize()
        {
            // This snapshot is needed because MarkModule marks further modules, which changes the
            // set being enumerated.
            foreach (var module in Context.Annotations.EngineStripping.MarkedModules().ToArray())
            {
                if (!Context.Annotations.EngineStripping.IsForceExcludedModule(module))
                {
                    MarkModule(module);
                }
            }
        }

        public override void DoAdditionalTypeProcessing(TypeDefinition type)
        {
            if (Context.Annotations.EngineStripping.IsTypeInScene(type, out var moduleList))
            {
                ProcessTypeUsage(type, moduleList);
            }
        }

        public override void DoAdditionalMethodBodyProcessing(MethodBody body)
        {
            // Method bodies in the core assembly are not scanned for generic arguments or ldtoken.
            if (AssemblyUtils.IsCore(body.Method.Module.Assembly))
                return;

            foreach (var instruction in body.Instructions)
            {
                switch (instruction.OpCode.Code)
                {
                    case Code.Callvirt:
                    case Code.Call:
                    case Code.Calli:

                        // Only generic method instantiations matter here. Each generic argument
                        // type counts as a use, for example Foo<Rigidbody>() counts Rigidbody.
                        // Non-generic calls are ignored.
                        if (!(instruction.Operand is GenericInstanceMethod methodRef))
                            continue;

                        foreach (var genericArgument in methodRef.GenericArguments)
                        {
                            var typeInMethodDecl = genericArgument.Resolve();
                            if (typeInMethodDecl != null)
                            {
                                ProcessTypeUsage(typeInMethodDecl);
                            }
                        }

                        break;

                    case Code.Ldtoken:

                        // An ldtoken of a field or method has no TypeReference operand, so it is
                        // skipped.
                        var tokenizedType = (instruction.Operand as TypeReference)?.Resolve();
                        if (tokenizedType == null)
                            continue;

                        ProcessTypeUsage(tokenizedType);

                        break;

                    default:
                        continue;
                }
            }
        }

        public override void DoAdditionalMethodProcessing(MethodDefinition method)
        {
            // Members already handled as RequiredByNative are in this set and skip module marking
            // here.
            if (NoAdditionalProcessingNeeded(method))
            {
                return;
            }

            if (ModuleMarkingRules.RequiresMarkingOfModule(Context, method))
            {
                MarkModuleOf(method);
            }

            // unity tls is contained in a unity library and the managed api is not exposed through C++,
            // that is why markmethod is not trigged in regular dependecy tree. 
            
            // If a UnityTLS method is used we need to find the UnityTLS Engine module which may or may not have remapped native C/C++ 
            // names so we pass in the fixed native names.
            if (UnityTlsHelpers.IsUnityTlsIsSupportedMethod(method))
            {
                var tlsEngineModule = Context.EngineStripping.ResolveByNativeName("TLS");
                if (tlsEngineModule == null)
                    return;
                MarkModule(tlsEngineModule);
            }

            if (IsUnityInputSupportedMethod(method))
            {
                var legacyInputEngineModule = Context.EngineStripping.ResolveByNativeName("InputLegacy");
                if (legacyInputEngineModule == null)
                    return;
                MarkModule(legacyInputEngineModule);
            }
        }

        public override void DoAdditionalFieldProcessing(FieldDefinition field)
        {
            if (NoAdditionalProcessingNeeded(field))
            {
                return;
            }

            if (ModuleMarkingRules.RequiresMarkingOfModule(Context, field))
            {
                MarkModuleOf(field);
            }
        }

        public override void DoAdditionalProcessing()
        {
            foreach (var module in Context.EngineStripping.GetModules())
            {
                // This catches modules that were marked in the annotations but never walked here.
                // Passing false processes their references and RequiredByNative members without
                // re-marking them, and the same flag is passed on to their references.
                if (!_processedModules.Contains(module) &&
                    Context.Annotations.EngineStripping.IsModuleMarked(module) &&
                    !Context.Annotations.EngineStripping.IsForceExcludedModule(module))
                {
                    MarkModule(module, false);
                }
            }
        }
        
        private bool NoAdditionalProcessingNeeded(ICustomAttributeProvider provider)
        {
            if (_noFurtherProcessingNeeded.Contains(provider))
            {
                return true;
            }

            return false;
        }
        
        // provide a potential shortcut for the ExportModuleEngineStripping project to pass scene structure detection
        private void MarkModuleOf(TypeDefinition type, EngineModule[] moduleListFromSceneData = null)
        {
            var coreModules = new List<EngineModule>();

            // A null or empty scene list falls back to the module owning the type's assembly. If
            // no module resolves, nothing is marked.
            if (moduleListFromSceneData == null || moduleListFromSceneData.Length == 0)
            {
                var coreModule = Context.EngineStripping.Resolve(type.Module.Assembly);
                if (coreModule == null)
                    return;

                coreModules.Add(coreModule);
            }
            else
            {
                coreModules.AddRange(moduleListFromSceneData);
            }

            foreach (var coreModule in coreModules)
            {
                if (!Context.Annotations.EngineStripping.IsForceExcludedModule(coreModule))
                {
                    var dependencyInfo = new DependencyInfo(DependencyKind.Unspecified, type);
                    Tracer.AddDirectDependency(coreModule, ref dependencyInfo, true);
                    ProcessForNativeDependency(type, coreModule);
                    MarkModule(coreModule);
                }
            }
        }
        
        private void MarkModuleOf(IMemberDefinition member)
        {
            var coreModule = Context.EngineStripping.Resolve(member.DeclaringType.Module.Assembly);
            if (Context.Annotations.EngineStripping.IsForceExcludedModule(coreModule))
            {
                return;
            }
            var dependencyInfo = new DependencyInfo(DependencyKind.Unspecified, member);
            Tracer.AddDirectDependency(coreModule, ref dependencyInfo, true);
            ProcessForNativeDependency(member, coreModule);
            MarkModule(coreModule);
        }

        private void MarkModule(EngineModule module, bool markEngineModule = true)
        {
            if (module == null)
                throw new ArgumentNullException(nameof(module));

            // The module is recorded before its references are walked. A reference cycle such as A
            // to B to A therefore stops instead of recursing forever.
            if (_processedModules.Contains(module))
                return;

            _processedModules.Add(module);

            if (markEngineModule)
            {
                Context.Annotations.EngineStripping.Mark(module);
            }

            MarkModuleReferences(module, markEngineModule);

            MarkRequiredByNativeMembers(module);
        }
        
        // the types this method returns true for include the native base type hierarchy for that
        // managed type as well as those native types are to be registered as dependencies if said type
        // is to be preserved
        private bool ProcessForNativeDependency(TypeDefinition type, EngineModule engineModule = null)
        {
            // Each type is considered once, whichever module asks first. Later calls return false
            // even if they pass a different engineModule.
            if (_typesProcessedForNative.Contains(type))
                return false;

            _typesProcessedForNative.Add(type);

            if (ModuleDependencyRules.ShouldRegisterAsDependency(Context, type))
            {
                RegisterDependency(type, engineModule);
                return true;
            }
            
            return false;
        }
        
        // see comments on ProcessForNativeDependency(TypeDefinition type, EngineModule engineModule = null)
        private bool ProcessForNativeDependency(IMemberDefinition member, EngineModule engineModule = null)
        {
            var type = member.DeclaringType;
            // The guard is keyed on the declaring type. Only the first member seen for a type
            // decides whether that type gets registered.
            if (_typesProcessedForNative.Contains(type))
                return false;

            _typesProcessedForNative.Add(type);

            if (ModuleDependencyRules.ShouldRegisterAsDependency(Context, member))
            {
                RegisterDependency(type, engineModule);
                return true;
            }
            
            return false;
        }

        // Register a type as a relevant dependency.
        private void RegisterDependency(TypeDefinition type, EngineModule engineModule = null)
        {
            // A false result means the type was already registered. Returning here ends the
            // base-type and interface recursion.
            if (!Annotations.EngineStripping.TryRegisterDependency(type))
                return;
            
            Annotations.EngineStripping.RegisterNativeBaseHierarchyFor(type);

            var baseType = type.BaseType?.Resolve();
            if (baseType != null)
            {
                // The base type is walked without a module, so base types are registered but not
                // tied to engineModule.
                ProcessForNativeDependency(baseType);
            }

            // additionally mark abstract base classes and interfaces that can be used as natively implemented interface if
            // the type itself requires marking. This is because we don't have a way at this stage of stripping
            // to determine if such an interface is actually required other than the existence of the 
            // type using it that is being preserved. This is purely conservative at this step, and further
            // optimization can be done in a later step in the pipeline where method reachability is one more
            // factor to consider.
            foreach (var implementation in type.Interfaces)
            {
                var interfaceType = implementation.InterfaceType.Resolve();
                // True only when this call newly registers the interface. An interface already
                // processed through another type does not mark this type's implementation here.
                if (interfaceType != null && ProcessForNativeDependency(interfaceType))
                {
                    MarkInterfaceImplementation(implementation, type);
                }
            }
        }

        private void MarkModuleReferences(EngineModule module, bool markEngineModule)
        {
            foreach (var reference in module.ResolveEngineModuleReferences(Context))
            {
                if (!Context.Annotations.EngineStripping.IsForceExcludedModule(reference))
                {
                    MarkModule(reference, markEngineModule);
                    // The reference is marked first, then recorded as a dependency of the module
                    // that needed it.
                    Context.Annotations.EngineStripping.RegisterDependency(reference, module);
                }
            }
        }

        private void MarkRequiredByNativeMembers(EngineModule module)
        {
            foreach (var required in Annotations.EngineStripping.RequiredByNativeMembersFor(module))
                MarkRequiredByNativeMember(required);
        }

        private void ProcessTypeUsage(TypeDefinition type, EngineModule[] moduleListFromSceneData = null)
        {
            if (NoAdditionalProcessingNeeded(type))
            {
                return;
            }

            // A type that only derives from an engine Unity object marks the module of that
            // ancestor, not of its own assembly.
            if (Context.EngineStripping.IsUnityObjectInEngineModule(type))
            {
                MarkModuleOf(type, moduleListFromSceneData);
            }
            else if (Context.EngineStripping.DerivesFromUnityObjectInEngineModule(type, out TypeDefinition ancestor))
            {
                MarkModuleOf(ancestor, moduleListFromSceneData);
            }
        }

        // the type processing called on RequiredByNativeMembers is cleanly implemented to consider the module
        // dependency case alone, but tweaking what is marked here would have an effect on the scenarios:
        // 1) type usage via scene structure
        // 2) dynamic type usage (new())
        // 3) inherited engine modules
        // 4) scripting hooks
        // the reachability changes here could be beneficial but would require careful testing prior to
        // delivering on it
        private void MarkRequiredByNativeMember(ICustomAttributeProvider required)
        {
            // The member is recorded before anything else. Even when fields and properties are
            // disabled below, it skips later DoAdditional*Processing.
            _noFurtherProcessingNeeded.Add(required);
            if (required is FieldDefinition field)
            {
                if (Context.DisableRequiredByNativeForFieldsAndProperties)
                {
                    return;
                }
                MarkField(field, UnityDependencyInfo.Todo);
                ProcessForNativeDependency(field);
            }
            else if (required is PropertyDefinition property)
            {
                if (Context.DisableRequiredByNativeForFieldsAndProperties)
                {
                    return;
                }
                // Each property and its accessors are marked once. Either accessor may be null.
                if (_markedProperties.Contains(property))
                {
                    return;
                }
                _markedProperties.Add(property);
                MarkProperty(property, UnityDependencyInfo.Todo);
                MarkMethodIfNotNull(property.GetMethod, UnityDependencyInfo.Todo, property.GetMethod);
                MarkMethodIfNotNull(property.SetMethod, UnityDependencyInfo.Todo, property.SetMethod);
                ProcessForNativeDependency(property);
            }
            else if (required is EventDefinition)
            {
                // Events are not supported. They are not used in script methods, the class has to have a field or a property.
                throw new NotSupportedException("RequiredByNativeCodeAttribute is not supported on events");
            }
            else if (required is MethodDefinition method)
            {
                MarkMethod(method, UnityDependencyInfo.Todo, method);
                ProcessForNativeDependency(method);

                if (Context.KeepOverloadsOfRequiredByNative)
                {
                    var overloads = method.Overloads().ToArray();
                    if (overloads.Length > 0)
                    {
                        foreach (var overload in overloads)
                        {
                            MarkMethod(overload, UnityDependencyInfo.Todo, overload);
                        }
                        return;
                    }
                }
            }
            else if (required is TypeDefinition type)
            {
                MarkType(type, UnityDependencyInfo.Todo, type);
                // Value types and types with sequential or explicit layout keep every field,
                // because dropping one would change their layout. For enums, the IsEnum flag is
                // passed through.
                if (type.IsValueType || !type.IsAutoLayout)
                    MarkFields(type, type.IsEnum, UnityDependencyInfo.Todo);
            }
            else if (required is ModuleDefinition)
            {
                // Global methods are not supported in native glue, since reverse p/invokes needs a type to be bound.
                // _Internal class has been created for global methods.
                // Modules are currently not supported.
                throw new NotSupportedException("RequiredByNativeCodeAttribute is not supported on modules");
            }
            else if (required is AssemblyDefinition)
            {
                // Assemblies are currently not supported
                throw new NotSupportedException("RequiredByNativeCodeAttribute is not supported on assemblies");
            }
            else
            {
                // We haven't encountered this here before and we do not know how it needs to be handled.
                throw new InvalidOperationException(
                    $"Unhandled ICustomAttributeProvider type during RequiredByNativeCodeAttribute processing : {required}");
            }
        }

        /// <summary>
        /// This only applies to MonoBehaviour or ScriptableObject types. The names are matched
        /// without looking at the signature.
        /// </summary>
        private bool IsUnityInputSupportedMethod(MethodDefinition method)
        {
            // These specific legacy input methods are always marked as required
            if (method.DeclaringType != null && MonoBehaviorUtilities.IsMonoBehaviourOrScriptableObject(Context, method.DeclaringType))
                if (method.Name == "OnMouseDown" || method.Name == "OnMouseDrag" || method.Name == "OnMouseEnter" || method.Name == "OnMouseExit" || method.Name == "OnMouseOver" || method.Name == "OnMouseUp" || method.Name == "OnMouseUpAsButton")
                    return true;

            return false;
        }
    }
}
