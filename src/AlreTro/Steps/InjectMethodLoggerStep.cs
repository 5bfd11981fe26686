using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Linker;
using Unity.Cecil.Awesome;

namespace AlreTro.Steps
{
    /// <summary>
    /// Puts a Debug.LogOnce(message, id) call at the entry of each method unless both the method
    /// and its type are marked.
    /// </summary>
    public class InjectMethodLoggerStep : BaseUnityStep
    {
        private AssemblyDefinition DebugLogAssembly;

        private const int AssemblyNotResolvedErrorCode = 1009;

        // Remember, when you customize built-in methods, you should also customize them for all types that it depends on, especially the return type and parameters.
        // For example, if you custom to exclude "ToString" method, you should also do the same for the return type of "ToString" which is "System.String".
        // Otherwise, StripDebugLog will throw an "Specified method is not found" exception.
        private static readonly string[] AssembliesToSkip =
        {
           
        }
        ;

        // Exclude useless types
        // Remember, when you customize built-in methods, you should also customize them for all types that it depends on, especially the return type and parameters.
        // For example, if you custom to exclude "ToString" method, you should also do the same for the return type of "ToString" which is "System.String".
        // Otherwise, StripDebugLog will throw an "Specified method is not found" exception.
        private static readonly string[] NamespacesToSkip = { "System" };

        // Exclude useless types
        // Remember, when you customize built-in methods, you should also customize them for all types that it depends on, especially the return type and parameters.
        // For example, if you custom to exclude "ToString" method, you should also do the same for the return type of "ToString" which is "System.String".
        // Otherwise, StripDebugLog will throw an "Specified method is not found" exception.
        private static readonly string[] TypesToSkip =
        {
            "System.Reflection.DefaultMemberAttribute", "System.Reflection.ConstructorInfo",
            "System.RuntimeTypeHandle", "System.Object", "System.Collections.Generic.HashSet",
            "UnityEngine.Debug", "UnityEngine.ILogger", "UnityEngine.DebugLogHandler",
            "UnityEngine.DisallowMultipleComponent", "UnityEngine.RequireComponent",
            "UnityEngine.AddComponentMenu", "UnityEngine.CreateAssetMenuAttribute",
            "UnityEngine.ContextMenu", "UnityEngine.ExecuteInEditMode", "UnityEngine.ExecuteAlways",
            "UnityEngine.HideInInspector", "UnityEngine.HideInCallstackAttribute",
            "UnityEngine.HelpURLAttribute", "UnityEngine.DefaultExecutionOrder",
            "UnityEngine.AssemblyIsEditorAssembly", "UnityEngine.ExcludeFromPresetAttribute"
        };

        // Exclude useless methods
        private static readonly string[] MethodsToSkip =
            { "ToString", "Equals", "GetHashCode", "GetType", "ReferenceEquals" }; // System.Objcet

        public static bool ShouldSkipProcess(ICustomAttributeProvider provider)
        {
            if (provider is AssemblyDefinition assembly)
            {
                // AssembliesToSkip is empty, so no assembly is skipped.
                return AssembliesToSkip.Any(black => assembly.FullName.Contains(black));
            }

            if (provider is TypeDefinition type)
            {
                return TypesToSkip.Any(t => type.FullName.Equals(t)) ||
                       NamespacesToSkip.Any(ns => type.Namespace.Equals(ns));
            }

            if (provider is MethodDefinition method)
            {
                return MethodsToSkip.Any(m => method.Name.Equals(m));
            }

            return false;
        }

        protected override void Process()
        {
            base.Process();
            // Debug.LogOnce is taken from UnityEngine.CoreModule, and only if that is already in
            // the resolver cache. Otherwise nothing is injected.
            if (!Context.Resolver.AssemblyCache.TryGetValue("UnityEngine.CoreModule", out DebugLogAssembly))
            {
                Context.LogWarning("UnityEngine.dll not found", AssemblyNotResolvedErrorCode, "AlreTro: InjectMethodLoggerStep");
                return;
            }

            // Must cache the Assemblies before the injection task begins to prevent repeated iteration of the assembly.
            var injectedAssemblies = Context.GetAssemblies();
            if (injectedAssemblies == null || injectedAssemblies.Length == 0)
            {
                return;
            }

            foreach (var assembly in injectedAssemblies)
            {
                if (ShouldSkipProcess(assembly))
                {
                    continue;
                }


                foreach (var type in assembly.MainModule.AllDefinedTypes())
                {
                    if (!type.HasMethods || ShouldSkipProcess(type))
                    {
                        continue;
                    }

                    foreach (var method in type.Methods)
                    {
                        if (ShouldSkipProcess(method))
                        {
                            continue;
                        }

                        // A marked method inside an unmarked type still gets the logger.
                        if (Annotations.IsMarked(type) && Annotations.IsMarked(method))
                        {
                            continue;
                        }

                        InsertMethodLogger(assembly.MainModule, method);
                    }
                }

                Context.LogMessage(MessageContainer.CreateInfoMessage(
                    $"[StripMethodLogInserter][InsertStripMethodLoggerToAssembly] {assembly.FullName}"));
            }
        }

        private void InsertMethodLogger(ModuleDefinition module, MethodDefinition method)
        {
            try
            {
                if (method == null || !method.HasBody) return;
                // LogOnce(object, int) must exist on UnityEngine.Debug. If it does not, First
                // throws, and every method logs the warning.
                var debugLogType = module.ImportReference(DebugLogAssembly.MainModule.GetType("UnityEngine.Debug"));
                var debugLogMethodReference = module.ImportReference(debugLogType.Resolve().Methods.First(m =>
                    m.Name == "LogOnce" && m.Parameters.Count == 2 &&
                    m.Parameters[0].ParameterType.FullName == "System.Object" &&
                    m.Parameters[1].ParameterType.FullName == "System.Int32"));
                var processor = method.Body.GetILProcessor();

                var loadOpCall = processor.Create(OpCodes.Call, debugLogMethodReference);

                var assemblyName = module.Assembly.Name.Name;
                var className = method.DeclaringType.Name;
                var methodSignature = $"{method.ReturnType.Name} {method.Name}({string.Join(",", method.Parameters.Select(p => p.ParameterType.Name).ToArray())})";
                // The mask keeps 19 bits, so ids fall in 0..524287 and different methods can
                // collide. Example: 1000000 & 524287 = 475712. If Combine returns int.MinValue,
                // Math.Abs throws and this method gets no logger. String hashing is seeded per
                // process, so ids differ between runs.
                var hashId = Math.Abs(HashCode.Combine(
                    assemblyName,
                    className,
                    methodSignature))
                    & 524287;


                string strippingHint = "";
                // The count is taken before injection. A body of exactly one instruction, such as
                // a lone ret, is called empty; any longer body is called a misstrip.
                if (method.Body.Instructions.Count == 1)
                {
                    strippingHint = $"STRIP WARNING - EMPTY METHOD: this method is called but stripped -- " + assemblyName + "--" + className + "--" + methodSignature;
                }
                else
                {
                    strippingHint = $"STRIP WARNING - MISSTRIP: this method is called but stripped -- " + assemblyName + "--" + className + "--" + methodSignature;
                }
                var loadStripMessage = processor.Create(OpCodes.Ldstr, strippingHint);
                var loadHashId = processor.Create(OpCodes.Ldc_I4, hashId);

                // The message and id are pushed, then LogOnce is called, all ahead of the original
                // first instruction. Branches that target that instruction bypass the log.
                processor.InsertBefore(method.Body.Instructions[0], loadStripMessage);
                processor.InsertAfter(loadStripMessage, loadHashId);
                processor.InsertAfter(loadHashId, loadOpCall);
            }
            catch (Exception e)
            {
                // A failure affects only this method: it is logged as warning 2009 and injection
                // goes on.
                Context.LogWarning(e.Message, 2009, method);
                MessageContainer.CreateInfoMessage(e.Message);
            }
        }
    }
}
