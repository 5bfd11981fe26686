/*
 * Extends the linker's annotation store with several lookups: per-token stub actions,
 * interface-to-implementor and type-to-derived-type maps, sets of serialized types and overridable
 * Windows Runtime interfaces, and a list of copied assemblies that need saving. When one token
 * gets several stub requests, they are merged so the least disruptive action wins. Several
 * base-class tables are also exposed to callers as read-only collections.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Mono.Cecil;
using Mono.Linker;
using Unity.IL2CPP.Common;
using AlreTro.EngineStripping;

namespace AlreTro
{
    public class UnityAnnotationStore : AnnotationStore
    {
        /// <summary>
        /// Holds at most one action per token; SetStubbed merges a second request rather than
        /// replacing the first.
        /// </summary>
        private readonly Dictionary<IMetadataTokenProvider, StubAction> markStubbed = new Dictionary<IMetadataTokenProvider, StubAction>();
        private readonly HashSet<TypeDefinition> overridableWindowsRuntimeInterfaces = new HashSet<TypeDefinition>();
        private readonly Dictionary<TypeDefinition, List<InterfaceImplementorInformation>> implementorsOfInterfaces =
            new Dictionary<TypeDefinition, List<InterfaceImplementorInformation>>();
        private readonly Dictionary<TypeDefinition, List<TypeDefinition>> derivedTypes = new Dictionary<TypeDefinition, List<TypeDefinition>>();
        private readonly HashSet<TypeDefinition> serializedTypes = new HashSet<TypeDefinition>();

        private readonly List<AssemblyDefinition>
            copiedAssembliesRequiringSaveToRemoveSecurityAttributes = new List<AssemblyDefinition>();

        public UnityAnnotationStore(UnityLinkContext context) : base(context)
        {
            EngineStripping = new EngineStrippingAnnotations(context);
        }

        internal EngineStrippingAnnotations EngineStripping { get; private set; }

        /// <summary>
        /// Expose the base store's marking and action tables to callers as read-only collections.
        /// </summary>
        public Unity.IL2CPP.Common.ReadOnlyHashSet<IMetadataTokenProvider> Marked => marked.AsReadOnly();
        public ReadOnlyDictionary<AssemblyDefinition, AssemblyAction> AssemblyActions => assembly_actions.AsReadOnly();
        public ReadOnlyDictionary<MethodDefinition, MethodAction> MethodActions => method_actions.AsReadOnly();
        public ReadOnlyDictionary<TypeDefinition, TypePreserve> TypePreserves => preserved_types.AsReadOnly();
        public ICollection<MethodDefinition> MethodsWithOverrideInformation => override_methods.Keys;

        public void SetStubbed(IMetadataTokenProvider provider, StubAction action)
        {
            if (!markStubbed.TryGetValue(provider, out var stubAction))
            {
                markStubbed.Add(provider, action);
            }
            else
            {
                // Example: if IfNotUsed is recorded and None is then requested, None is stored;
                // repeating the same action leaves it unchanged.
                markStubbed[provider] = ChooseStubActionWhichChangesTheLeast(action, stubAction);
            }
        }

        public StubAction GetStubAction(IMetadataTokenProvider provider)
        {
            // Tokens never passed to SetStubbed report None.
            return markStubbed.TryGetValue(provider, out var action)
                ? action
                : StubAction.None;
        }

        public IEnumerable<KeyValuePair<IMetadataTokenProvider, StubAction>> StubbedTokens => markStubbed;

        /// <summary>
        /// Prefers None, then IfNotUsed, whatever the argument order; any other pair of differing
        /// actions throws ArgumentException.
        /// </summary>
        public static StubAction ChooseStubActionWhichChangesTheLeast(StubAction leftAction, StubAction rightAction)
        {
            if (leftAction == rightAction)
                return leftAction;

            if (leftAction == StubAction.None)
                return leftAction;

            if (rightAction == StubAction.None)
                return rightAction;

            if (leftAction == StubAction.IfNotUsed)
                return leftAction;

            if (rightAction == StubAction.IfNotUsed)
                return rightAction;

            throw new ArgumentException($"Unhandled value cominbation of {leftAction} and {rightAction}");
        }

        public void AddCopiedAssemblyRequiringSaveToRemoveSecurityAttributes(AssemblyDefinition assembly)
        {
            // The list keeps duplicates and insertion order.
            copiedAssembliesRequiringSaveToRemoveSecurityAttributes.Add(assembly);
        }

        public void AddOverridableWindowsRuntimeInterface(TypeDefinition type) => overridableWindowsRuntimeInterfaces.Add(type);

        public bool IsOverridableWindowsRuntimeInterface(TypeDefinition type) => overridableWindowsRuntimeInterfaces.Contains(type);

        public bool IsSerialized(TypeDefinition type)
        {
            return serializedTypes.Contains(type);
        }

        public void AddSerializedType(TypeDefinition type)
        {
            serializedTypes.Add(type);
        }

        public ReadOnlyCollection<AssemblyDefinition> GetCopiedAssembliesRequiringSaveToRemoveSecurityAttributes()
        {
            return copiedAssembliesRequiringSaveToRemoveSecurityAttributes.AsReadOnly();
        }

        /// <summary>
        /// Returns null, not an empty collection, for an interface with no recorded implementors,
        /// so callers must check for it.
        /// </summary>
        public ReadOnlyCollection<InterfaceImplementorInformation> GetImplementors(TypeDefinition @interface)
        {
            if (implementorsOfInterfaces.TryGetValue(@interface, out var implementors))
                return implementors.AsReadOnly();

            return null;
        }

        /// <summary>
        /// Likewise returns null when no derived type was recorded.
        /// </summary>
        public ReadOnlyCollection<TypeDefinition> GetDerived(TypeDefinition type)
        {
            if (derivedTypes.TryGetValue(type, out var derived))
                return derived.AsReadOnly();

            return null;
        }

        /// <summary>
        /// Creates the list on first use; adding the same pair twice stores it twice.
        /// </summary>
        public void AddDerived(TypeDefinition type, TypeDefinition derived)
        {           
            if (!derivedTypes.TryGetValue(type, out var list))
                derivedTypes[type] = list = new List<TypeDefinition>();
            
            list.Add(derived);
        }

        /// <summary>
        /// Each call appends a new record pairing the implementor with its InterfaceImplementation;
        /// duplicates are kept.
        /// </summary>
        public void AddImplementor(TypeDefinition @interface, TypeDefinition implementor, InterfaceImplementation interfaceImplementation)
        {
            if (!implementorsOfInterfaces.TryGetValue(@interface, out var implementors))
                implementorsOfInterfaces[@interface] = implementors = new List<InterfaceImplementorInformation>();

            implementors.Add(new InterfaceImplementorInformation(implementor, interfaceImplementation));
        }
    }
}
