/*
 * Answers whether a Cecil type reference is, or derives from, another type. It walks up the
 * base-type chain and, at each level, checks every interface that level implements. GetBaseType
 * supplies the next level: it unwraps modifier, pinned and sentinel wrappers and maps arrays to
 * the core library's array type. GetInterfaces gathers a de-duplicated interface set recursively.
 * The walk stops when GetBaseType returns null.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Mono.Cecil;
using Unity.Cecil.Awesome;
using Unity.Cecil.Awesome.Comparers;

namespace AlreTro
{
    public static class TypeReferenceExtensions
    {
        /// <summary>
        /// Returns true at the first level whose type or interfaces compare equal to
        /// potentialBaseType, so a type counts as deriving from itself; with checkInterfaces false
        /// only the class chain is compared.
        /// </summary>
        public static bool DerivesFrom(this TypeReference type, TypeReference potentialBaseType,
            bool checkInterfaces = true)
        {
            while (type != null)
            {
                if (TypeReferenceEqualityComparer.AreEqual(type, potentialBaseType))
                    return true;

                if (checkInterfaces)
                {
                    // Interfaces are gathered afresh at each level, so interfaces declared on a
                    // base class are found when the walk reaches that base.
                    foreach (var i in type.GetInterfaces())
                    {
                        if (TypeReferenceEqualityComparer.AreEqual(i, potentialBaseType))
                            return true;
                    }
                }
                
                type = type.GetBaseType();
            }
            return false;
        }
        
        public static TypeReference GetBaseType(this TypeReference typeReference)
        {
            if (typeReference is TypeSpecification typeSpecification)
            {
                // Any array type, whatever its element type or rank, maps to the core library's
                // System.Array, falling back to System.Object when that lookup returns null.
                if (typeReference.IsArray)
                {
                    // https://docs.microsoft.com/en-us/dotnet/standard/class-library-overview
                    // "The abstract and the C# array class are base classes for
                    // all arrays. The Common Type System defines Array as the
                    // base class for all arrays."
                    var resolvedCoreLibrary = typeReference.ResolveCoreLibrary();
                    return resolvedCoreLibrary.MainModule.GetType("System.Array") ?? resolvedCoreLibrary.MainModule.GetType("System.Object");
                }

                // These have no base type to walk to, and the null result ends a DerivesFrom walk.
                if (typeReference.IsGenericParameter || typeReference.IsByReference || typeReference.IsPointer)
                    return null;

                // Wrappers that only annotate an element type take the element type's base type.
                if (typeReference is SentinelType sentinelType)
                    return GetBaseType(sentinelType.ElementType);

                if (typeReference is PinnedType pinnedType)
                    return GetBaseType(pinnedType.ElementType);

                if (typeReference is RequiredModifierType requiredModifierType)
                    return GetBaseType(requiredModifierType.ElementType);

                if (typeReference is OptionalModifierType optionalModifierType)
                    return GetBaseType(optionalModifierType.ElementType);
            }

            if (typeReference.IsGenericParameter)
                return null;

            // Reached for plain references and for specifications not handled above; the base is
            // read from the resolved definition and then passed through a resolver built for this
            // reference.
            return TypeResolver.For(typeReference).Resolve(typeReference.Resolve().BaseType);
        }

        private static ReadOnlyCollection<TypeReference> GetInterfaces(this TypeReference type)
        {
            var interfaces = new HashSet<TypeReference>(TypeReferenceEqualityComparer.Instance);
            AddInterfacesRecursive(type, interfaces);

            return interfaces.ToList().AsReadOnly();
        }

        private static void AddInterfacesRecursive(TypeReference type, HashSet<TypeReference> interfaces)
        {
            if (type.IsArray || type.IsGenericParameter)
                return;
            
            var resolver = TypeResolver.For(type);

            foreach (var interfaceImplementation in type.Resolve().Interfaces)
            {
                var interfaceType = resolver.Resolve(interfaceImplementation.InterfaceType);

                // A false Add means the interface was already collected, so skipping the recursion
                // avoids walking its inherited interfaces a second time.
                if (!interfaces.Add(interfaceType))
                    continue;
                
                AddInterfacesRecursive(interfaceType, interfaces);
            }
        }
    }
}
