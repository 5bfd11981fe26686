/*
 * Uses Mono.Cecil to load managed assemblies from a folder, flatten every type including nested
 * ones, and classify types and methods against Unity base types, Unity message names and
 * native-interop attributes. Type checks walk the BaseType chain by calling Resolve at each level
 * and comparing full names. Method checks combine fixed name lists with explicit-override and
 * inherited-signature lookups, and they rely on AreSameMethodWithNameAndParams for signature
 * matching. The only shared state is a static cache of base-type implementors. That cache is keyed
 * only by the base type, so a later call with different assemblies gets the first stored result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;

namespace AlreTro.MethodGraph
{
    internal static class AssemblyHelper
    {
        public const string UnityMonoBehaviourBaseType = "UnityEngine.MonoBehaviour";
        public const string UnityComponentBaseType = "UnityEngine.Component";
        public const string UnityScriptableObjectBaseType = "UnityEngine.ScriptableObject";
        /// <summary>
        /// Matching against these names uses Enumerable.Contains with the default string comparer,
        /// so it is exact and case-sensitive, and it ignores parameters, return type and access.
        /// </summary>
        static readonly string[] UnityInternalMethods = new string[]
        {
            "Start", "Update", "Awake", "Reset", "FixedUpdate", "LateUpdate", "OnEnable", "OnDisable", "OnDestroy",
            "OnGUI", "OnAnimatorIK", "OnAnimatorMove", "OnApplicationFocus", "OnApplicationPause", "OnApplicationQuit",
            "OnAudioFilterRead", "OnBecameInvisible", "OnBecameVisible", "OnBeforeTransformParentChanged",
            "OnCanvasGroupChanged", "OnCanvasHierarchyChanged", "OnCollisionEnter", "OnCollisionEnter2D",
            "OnCollisionExit", "OnCollisionExit2D", "OnCollisionStay", "OnCollisionStay2D", "OnConnectedToServer",
            "OnControllerColliderHit", "OnDidApplyAnimationProperties", "OnDrawGizmos", "OnDrawGizmosSelected",
            "OnJointBreak", "OnJointBreak2D", "OnMouseDown", "OnMouseDrag", "OnMouseEnter", "OnMouseExit", "OnMouseOver",
            "OnMouseUp", "OnMouseUpAsButton", "OnParticleCollision", "OnParticleSystemStopped", "OnParticleTrigger",
            "OnParticleUpdateJobScheduled", "OnPostRender", "OnPreCull", "OnPreRender", "OnRectTransformDimensionsChange",
            "OnRenderImage", "OnRenderObject", "OnServerInitialized", "OnTransformChildrenChanged", "OnTransformParentChanged",
            "OnTriggerEnter", "OnTriggerEnter2D", "OnTriggerExit", "OnTriggerExit2D", "OnTriggerStay", "OnTriggerStay2D",
            "OnValidate", "OnWillRenderObject",
        };

        /// <summary>
        /// These names are accepted alongside the Unity list in IsMonoBehaviorInternalMethod and
        /// are matched the same name-only way.
        /// </summary>
        static readonly string[] NGUIMethods = new string[]
        {
            "OnPress", "OnLongPress", "OnClick", "OnDoubleClick", "OnHover", "OnSelect", "OnScroll", "OnNavigate",
            "OnPan", "OnKey", "OnDragStart", "OnDragOver", "OnDragOut", "OnDrag", "OnTooltip"
        };

        /// <summary>
        /// The name list is checked first in IsScriptableInternalMethod; a hit returns true without
        /// any signature check.
        /// </summary>
        static readonly string[] UnityInternalMethodsForScriptableObjects = new string[]
        {
            "Awake", "Reset", "OnEnable", "OnDisable", "OnDestroy", "OnValidate"
        };

        /// <summary>
        /// Any method declared on a Component-derived type counts when its name appears in either
        /// list, so a private static "Update(int)" also returns true.
        /// </summary>
        public static bool IsMonoBehaviorInternalMethod(MethodDefinition method)
        {
            return IsComponent(method.DeclaringType) &&
                   (UnityInternalMethods.Contains(method.Name) || NGUIMethods.Contains(method.Name));
        }

        /// <summary>
        /// The method is tested in three stages: by name, then by explicit overrides, then by
        /// implicit override of a base-class method.
        /// </summary>
        public static bool IsScriptableInternalMethod(MethodDefinition method)
        {
            var declaringType = method.DeclaringType;
            if (!IsScriptable(declaringType))
            {
                return false;
            }
            if (UnityInternalMethodsForScriptableObjects.Contains(method.Name))
            {
                return true;
            }

            // Overrides holds explicit implementations such as explicit interface members, and
            // entries with no module are skipped because they cannot be resolved.
            if (method.HasOverrides)
            {
                foreach (var @override in method.Overrides)
                {
                    if(@override.Module is null) continue;
                    var methodDef = @override.Resolve();
                    if(methodDef is null) continue;
                    if (ShouldPreserveNativeMethod(methodDef))
                        return true;
                    // The first resolved target whose assembly passes AssemblyUtils.IsUnity
                    // decides the result, which may be false, and ends the loop.
                    if (AssemblyUtils.IsUnity(methodDef.Module.Assembly))
                    {
                        return methodDef.IsAbstract || methodDef.IsVirtual;
                    }
                }
            }

            // IsReuseSlot marks a virtual method that overrides an inherited slot instead of
            // opening a new one; only that case gets the base-class scan.
            if (method.IsVirtual && method.IsReuseSlot)
            {
                // The scan matches a base method with the same name, return type and parameter
                // types that is public and virtual or abstract, or that carries a native-preserve
                // attribute.
                return GetBaseTypes(declaringType)
                    .SelectMany(t => t.Methods)
                    .Any(m => m != null && AreSameMethodWithNameAndParams(m, method) &&
                              ((m.IsPublic && (m.IsVirtual || m.IsAbstract)) || ShouldPreserveNativeMethod(m)));
            }

            return false;
        }

        /// <summary>
        /// Only *.dll files directly in the folder are read, not subfolders, and all of them share
        /// one resolver that searches the same folder. A missing folder yields an empty array and a
        /// null resolver, so callers must handle the null.
        /// </summary>
        public static (AssemblyDefinition[] assemblies, DefaultAssemblyResolver resolver) GetAssemblyDefinitionsFromFolder(string folderPath)
        {
            var directoryInfo = new DirectoryInfo(folderPath);
            if (!directoryInfo.Exists)
            {
                return (Array.Empty<AssemblyDefinition>(), null);
            }

            var fileInfoArray = directoryInfo.GetFiles("*.dll");
            var resolver = new DefaultAssemblyResolver();
            resolver.AddSearchDirectory(folderPath);
            // ToArray reads every assembly immediately, so a file that Cecil cannot read throws
            // here and no result is returned.
            return (fileInfoArray.Select(fileInfo => AssemblyDefinition.ReadAssembly(fileInfo.FullName, new ReaderParameters(){AssemblyResolver = resolver})).ToArray(), resolver);
        }

        /// <summary>
        /// This overload reads only the main module; the ModuleDefinition overload below is the one
        /// used for all modules of an assembly.
        /// </summary>
        public static TypeDefinition[] GetTypeDefinitions(AssemblyDefinition assemblyDefinition)
        {
            var types = assemblyDefinition.MainModule.Types.ToList();
            // SelectMany binds to the TypeDefinition overload, so each top-level type contributes
            // its nested types at every depth, placed after all top-level types.
            var nestedTypes = types.SelectMany(GetTypeDefinitions).ToList();
            types.AddRange(nestedTypes);
            return types.ToArray();
        }

        public static TypeDefinition[] GetTypeDefinitions(ModuleDefinition module)
        {
            var types = module.Types.ToList();
            var nestedTypes = types.SelectMany(GetTypeDefinitions).ToList();
            types.AddRange(nestedTypes);
            return types.ToArray();
        }

        /// <summary>
        /// The type itself is not included in the result. Collection runs level by level: for A
        /// containing B, which contains C, the first list is [B], the first pass adds [C], and the
        /// second pass finds none, giving [B, C].
        /// </summary>
        public static List<TypeDefinition> GetTypeDefinitions(TypeDefinition typeDefinition)
        {
            var allTypes = typeDefinition.NestedTypes.ToList();
            // curTypeList starts as the same list object as allTypes; this works because ToList
            // finishes building the next level before AddRange changes that list.
            var curTypeList = allTypes;
            do
            {
                var newTypeList = curTypeList.SelectMany(t => t.NestedTypes).ToList();
                allTypes.AddRange(newTypeList);
                curTypeList = newTypeList;
            } while (curTypeList.Count > 0);

            return allTypes;
        }

        /// <summary>
        /// The result is ordered nearest base first and excludes the type itself. The walk stops
        /// when the next base type is missing or has no module to resolve from.
        /// </summary>
        public static TypeDefinition[] GetBaseTypes(TypeDefinition typeDefinition)
        {
            var ret = new List<TypeDefinition>();
            TypeDefinition cur = typeDefinition;
            while (cur?.BaseType?.Module is not null)
            {
                cur = cur.BaseType.Resolve();
                ret.Add(cur);
            }

            return ret.ToArray();
        }

        /// <summary>
        /// True when the return type, or any class in its base chain, has the full name
        /// System.Collections.IEnumerator; implemented interfaces are not followed.
        /// </summary>
        public static bool IsEnumeratorMethod(this MethodDefinition methodDefinition)
        {
            for (var type = methodDefinition.ReturnType; type != null;
                 type = type.Module is not null ? type.Resolve()?.BaseType : null)
            {
                if (type.FullName == "System.Collections.IEnumerator")
                    return true;
            }

            return false;
        }

        /// <summary>
        /// The type itself is compared first, so MonoBehaviour is treated as a MonoBehaviour; a
        /// null Resolve ends the walk with false.
        /// </summary>
        public static bool IsMonoBehavior(TypeDefinition typeDefinition)
        {
            for (var type = typeDefinition; type != null; type = type.BaseType?.Resolve())
            {
                if (type.FullName == UnityMonoBehaviourBaseType)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Matching follows the same walk as IsMonoBehavior, against Component, which makes every
        /// MonoBehaviour a Component as well.
        /// </summary>
        public static bool IsComponent(TypeDefinition typeDefinition)
        {
            for (var type = typeDefinition; type != null; type = type.BaseType?.Resolve())
            {
                if (type.FullName == UnityComponentBaseType)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Matching follows the same base-chain walk, against ScriptableObject.
        /// </summary>
        public static bool IsScriptable(TypeDefinition typeDefinition)
        {
            for (var type = typeDefinition; type != null; type = type.BaseType?.Resolve())
            {
                if (type.FullName == UnityScriptableObjectBaseType)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// baseType must resolve, because IsInterface is read on the result without a null check. A
        /// type counts as its own subclass through the first name comparison.
        /// </summary>
        public static bool IsSubClass(this TypeReference typeDefinition, TypeReference baseType)
        {
            var typeDef = typeDefinition.Resolve();
            var baseTypeDef = baseType.Resolve();
            var isInterface = baseTypeDef.IsInterface;
            var baseFullName = baseType.FullName;
            while (typeDef != null)
            {
                if (typeDef.FullName == baseFullName)
                {
                    return true;
                }

                // For an interface target, each class in the chain checks its declared interfaces
                // by name and then recursively, which catches interfaces that inherit the target
                // interface.
                if (isInterface && typeDef.HasInterfaces && typeDef.Interfaces.Any(i =>
                        i.InterfaceType.FullName == baseFullName || IsSubClass(i.InterfaceType, baseType)))
                {
                    return true;
                }

                typeDef = typeDef.BaseType?.Resolve();
            }

            return false;
        }

        public static TypeDefinition[] GetMonoBehaviors(AssemblyDefinition assemblyDefinition)
        {
            // Types from every module are included, nested ones as well.
            return assemblyDefinition.Modules.SelectMany(GetTypeDefinitions).Where(IsMonoBehavior).ToArray();
        }

        public static TypeDefinition[] GetComponents(AssemblyDefinition assemblyDefinition)
        {
            return assemblyDefinition.Modules.SelectMany(GetTypeDefinitions).Where(IsComponent).ToArray();
        }

        /// <summary>
        /// Only methods declared directly on the type are returned; inherited Unity messages are
        /// not listed.
        /// </summary>
        public static MethodDefinition[] GetMonoBehaviorInternalMethods(TypeDefinition monoBehavior)
        {
            if (!IsComponent(monoBehavior))
            {
                return Array.Empty<MethodDefinition>();
            }

            return monoBehavior.Methods.Where(IsMonoBehaviorInternalMethod).ToArray();
        }

        /// <summary>
        /// Entries are added but never removed, so results live as long as the process.
        /// </summary>
        static readonly Dictionary<TypeDefinition, TypeDefinition[]> BaseTypeImplementorsCache = new();

        public static TypeDefinition[] GetBaseTypeOverriders(IEnumerable<AssemblyDefinition> assemblyDefinitions,
            TypeDefinition interfaceType)
        {
            if (BaseTypeImplementorsCache.TryGetValue(interfaceType, out var ret))
            {
                return ret;
            }

            // Distinct drops repeats, and nothing is cached until the full array has been built.
            ret = assemblyDefinitions.SelectMany(asm => GetBaseTypeImplementors(asm, interfaceType)).Distinct()
                .ToArray();
            BaseTypeImplementorsCache.Add(interfaceType, ret);
            return ret;
        }

        public static TypeDefinition[] GetBaseTypeImplementors(AssemblyDefinition assemblyDefinition,
            TypeDefinition interfaceType)
        {
            // Because IsSubClass matches a type against itself, the base type appears in its own
            // result when its assembly is scanned.
            return assemblyDefinition.Modules.SelectMany(GetTypeDefinitions)
                .Where(type => IsSubClass(type, interfaceType)).Distinct().ToArray();
        }

        /// <summary>
        /// Signatures match on name, return type full name and the ordered parameter type full
        /// names. Declaring type, parameter names and generic arity are ignored, so Foo(int) in two
        /// unrelated classes matches while Foo(int) and Foo(long) do not.
        /// </summary>
        public static bool AreSameMethodWithNameAndParams(MethodReference methodA, MethodReference methodB)
        {
            if (methodA.Name != methodB.Name)
            {
                return false;
            }

            // Comparing HasParameters first rejects a pair where only one side has parameters
            // before any arrays are built.
            if (methodA.HasParameters != methodB.HasParameters)
            {
                return false;
            }

            if (methodA.ReturnType.FullName != methodB.ReturnType.FullName)
            {
                return false;
            }

            if (methodA.HasParameters)
            {
                var paramsA = methodA.Parameters.ToArray();
                var paramsB = methodB.Parameters.ToArray();
                if (paramsA.Length != paramsB.Length)
                {
                    return false;
                }

                for (int i = 0; i < paramsA.Length; i++)
                {
                    if (paramsA[i].ParameterType.FullName != paramsB[i].ParameterType.FullName)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        public static TypeDefinition[] GetScriptableObjects(AssemblyDefinition asm)
        {
            return asm.Modules.SelectMany(GetTypeDefinitions).Where(IsScriptable).ToArray();
        }

        public static TypeDefinition[] GetNativeHeaderTypes(AssemblyDefinition asm)
        {
            // A type qualifies through NativeHeader or through any of the three native-preserve
            // type attributes.
            return asm.Modules.SelectMany(GetTypeDefinitions).Where(t =>  HasNativeHeaderAttribute(t) || ShouldPreserveNativeType(t)).ToArray();
        }

        public static MethodDefinition[] GetNativeRequiredMethods(AssemblyDefinition asm)
        {
            // Methods are gathered from every type in every module, nested ones included, and
            // filtered by ShouldPreserveNativeMethod.
            return asm.Modules.SelectMany(GetTypeDefinitions).SelectMany(t => t.Methods).Where(ShouldPreserveNativeMethod).ToArray();
        }

        static bool HasNativeHeaderAttribute(TypeDefinition type)
        {
            return type.HasCustomAttributes && type.CustomAttributes.Any(a => a.AttributeType.FullName == "UnityEngine.Bindings.NativeHeaderAttribute");
        }

        public static bool ShouldPreserveNativeType(TypeDefinition type)
        {
            return HasStructLayoutAttribute(type) || HasNativeTypeAttribute(type) || HasUsedByNativeCodeAttribute(type);
        }

        /// <summary>
        /// Any one of the three attribute checks is enough.
        /// </summary>
        public static bool ShouldPreserveNativeMethod(MethodDefinition methodDefinition) => HasRuntimeInitializeOnLoadMethodAttribute(methodDefinition) || HasUsedByNativeCodeAttribute(methodDefinition) || HasNativeCallbackAttribute(methodDefinition);

        static bool HasRuntimeInitializeOnLoadMethodAttribute(MethodDefinition methodDefinition) => methodDefinition.HasCustomAttributes && methodDefinition.CustomAttributes.Any(a => a.AttributeType.FullName == "UnityEngine.RuntimeInitializeOnLoadMethodAttribute");

        public static bool HasStructLayoutAttribute(TypeDefinition type)
        {
            return type.HasCustomAttributes && type.CustomAttributes.Any(a => a.AttributeType.FullName == "System.Runtime.InteropServices.StructLayoutAttribute");
        }
        public static bool HasNativeTypeAttribute(TypeDefinition type)
        {
            return type.HasCustomAttributes && type.CustomAttributes.Any(a => a.AttributeType.FullName == "UnityEngine.Bindings.NativeTypeAttribute");
        }

        public static bool HasUsedByNativeCodeAttribute(ICustomAttributeProvider provider)
        {
            return provider.HasCustomAttributes && provider.CustomAttributes.Any(a =>
            {
                var fullName = a.AttributeType.FullName;
                // Both attribute full names are treated the same way.
                return fullName is "UnityEngine.Scripting.UsedByNativeCodeAttribute" or "UnityEngine.Scripting.RequiredByNativeCodeAttribute";
            });
        }

        /// <summary>
        /// Matching uses the short name only, so an attribute with either name counts in any
        /// namespace.
        /// </summary>
        public static bool HasNativeCallbackAttribute(ICustomAttributeProvider provider)
        {
            return provider.HasCustomAttributes && provider.CustomAttributes.Any(a =>
            {
                var name = a.AttributeType.Name;
                return name is "MonoPInvokeCallbackAttribute" or "UnmanagedFunctionPointerAttribute";
            });
        }

        public static bool HasSerializeAttribute(PropertyDefinition property)
        {
            return property.HasCustomAttributes && property.CustomAttributes.Any(a =>
            {
                var fullName = a.AttributeType.FullName;
                // The short-name test is an ordinal substring match, so JsonPropertyAttribute and
                // JsonPropertyNameAttribute both qualify.
                return fullName is "UnityEngine.SerializeField" or "UnityEngine.SerializeReference" || a.AttributeType.Name.Contains("JsonProperty");
            });
        }

        /// <summary>
        /// A null method or declaring type returns true. Any same-signature method in a base class
        /// counts, whether or not it is virtual, and only interfaces listed on the declaring type
        /// itself are checked.
        /// </summary>
        public static bool IsOverrideOrImplementation(MethodDefinition method)
        {
            if(method == null || method.DeclaringType == null) return true;
            var typeDefinition = method.DeclaringType;
            for (var baseType = typeDefinition.BaseType?.Resolve(); baseType != null; baseType = baseType.BaseType?.Resolve())
            {
                if (baseType.Methods.FirstOrDefault(m => m.Name == method.Name && AreSameMethodWithNameAndParams(m, method)) != null) return true;
            }

            if (typeDefinition.HasInterfaces)
            {
                foreach (var interfaceImpl in typeDefinition.Interfaces)
                {
                    // Interface references without a module cannot be resolved and are skipped.
                    if(interfaceImpl?.InterfaceType?.Module is null) continue;
                    var interfaceType = interfaceImpl.InterfaceType.Resolve();
                    if (interfaceType != null && interfaceType.HasMethods && interfaceType.Methods.Any(m => m.Name == method.Name && AreSameMethodWithNameAndParams(m, method))) return true;
                }
            }
            return false;
        }
    }
}
