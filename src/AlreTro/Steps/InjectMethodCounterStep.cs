/*
 * Instruments assemblies for code coverage. At the start of each eligible method body it injects a
 * call to MethodCounter.RecordMethodCall in U3D.CodeCoverage.Counter, passing the assembly name,
 * the declaring type name, a signature string and an integer id. Process finds the counter
 * assembly, filters assemblies, types and methods through ShouldSkipProcess, and calls
 * InsertMethodCounter for the rest. The methodCount field supplies the ids, and once all methods
 * are done, ChangeMethodCounterCapacity writes the final count into the counter's MAX_SIZE
 * constant.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Linker;
using Unity.Cecil.Awesome;

namespace AlreTro.Steps
{
    public class InjectMethodCounterStep : BaseUnityStep
    {
        private Dictionary<string, Dictionary<string, List<string>>> methodTable =
            new Dictionary<string, Dictionary<string, List<string>>>(); // Counter table
        private AssemblyDefinition CodeCoverageAssembly;
        /// <summary>
        /// Each injected call takes the current value and increments it. With three instrumented
        /// methods the ids are 1, 2 and 3, and the field ends at 4, which becomes the capacity.
        /// </summary>
        int methodCount = 1; // Must start from 1 to consistent with csharp converter

        private const int AssemblyNotResolvedErrorCode = 1009;

        /// <summary>
        /// Names are matched by substring, so the U3D.CodeCoverage.Counter assembly itself is also
        /// skipped and never instrumented.
        /// </summary>
        private static readonly string[] AssembliesToSkip = { "U3D.CodeCoverage" };

        /// <summary>
        /// The namespace is compared exactly, so types in System.Collections or other child
        /// namespaces are still processed.
        /// </summary>
        private static readonly string[] NamespacesToSkip = { "System" };

        private static readonly string[] TypesToSkip =
        {
            "System.Reflection.DefaultMemberAttribute", "System.Reflection.ConstructorInfo",
            "System.RuntimeTypeHandle"
        };

        /// <summary>
        /// Methods are matched by name only, so every method with one of these names is skipped,
        /// whatever its type or parameters.
        /// </summary>
        private static readonly string[] MethodsToSkip =
            { "ToString", "Equals", "GetHashCode", "GetType", "ReferenceEquals" };

        public static bool ShouldSkipProcess(ICustomAttributeProvider provider)
        {
            if (provider is AssemblyDefinition assembly)
            {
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
            // The counter assembly is taken from the resolver cache. If it was never loaded, a
            // warning is logged and no method is changed.
            if (!Context.Resolver.AssemblyCache.TryGetValue("U3D.CodeCoverage.Counter", out CodeCoverageAssembly))
            {
                Context.LogWarning("U3D.CodeCoverage.Counter.dll not found", AssemblyNotResolvedErrorCode, "AlreTro: InjectMethodCounterStep");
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

                        // Every non-skipped method is instrumented, whether or not the linker
                        // marked it.
                        InsertMethodCounter(assembly.MainModule, method);
                    }
                }

                Context.LogMessage(MessageContainer.CreateInfoMessage(
                    $"[RuntimeCounterInserter][InsertRuntimeCounterToAssembly] {assembly.FullName}"));
            }

            // Change MAX_SIZE to actual method count for efficiency
            ChangeMethodCounterCapacity(CodeCoverageAssembly, methodCount);
        }

        private void InsertMethodCounter(ModuleDefinition module, MethodDefinition method)
        {
            try
            {
                if (method == null || !method.HasBody) return;
                // The counter type and RecordMethodCall are imported into the module being
                // modified so that the call is valid there. First throws when no (string, string,
                // string, int) overload exists, and the catch below turns that into a warning.
                var counterType = module.ImportReference(CodeCoverageAssembly.MainModule.GetType("CodeCoverage.Counter.MethodCounter"));
                var counterMethodReference = module.ImportReference(counterType.Resolve().Methods.First(m =>
                    m.Name == "RecordMethodCall" && m.Parameters.Count == 4 &&
                    m.Parameters[0].ParameterType.FullName == "System.String" &&
                    m.Parameters[1].ParameterType.FullName == "System.String" &&
                    m.Parameters[2].ParameterType.FullName == "System.String" &&
                    m.Parameters[3].ParameterType.FullName == "System.Int32"));
                var processor = method.Body.GetILProcessor();

                var loadOpCall = processor.Create(OpCodes.Call, counterMethodReference);

                var assemblyName = module.Assembly.Name.Name;
                var className = method.DeclaringType.Name;
                // Short type names are used, so int Add(int a, int b) becomes "Int32
                // Add(Int32,Int32)".
                var methodSignature = $"{method.ReturnType.Name} {method.Name}({string.Join(",", method.Parameters.Select(p => p.ParameterType.Name).ToArray())})";
                var loadAssemblyName = processor.Create(OpCodes.Ldstr, assemblyName);
                var loadClassName = processor.Create(OpCodes.Ldstr, className);
                var loadMethodSignature = processor.Create(OpCodes.Ldstr, methodSignature);
                // The id is taken here, after the lookups, so a method that fails earlier does not
                // consume one.
                var loadMethodCount = processor.Create(OpCodes.Ldc_I4, methodCount++);

                // The four loads and the call go ahead of the original first instruction in
                // parameter order. The stack then holds assembly, class, signature and id when
                // RecordMethodCall runs.
                processor.InsertBefore(method.Body.Instructions[0], loadAssemblyName);
                processor.InsertAfter(loadAssemblyName, loadClassName);
                processor.InsertAfter(loadClassName, loadMethodSignature);
                processor.InsertAfter(loadMethodSignature, loadMethodCount);
                processor.InsertAfter(loadMethodCount, loadOpCall);
            }
            catch (Exception e)
            {
                // A failure in one method is logged with code 2009 and does not stop the rest of
                // the run.
                Context.LogWarning(e.Message, 2009, method);
                MessageContainer.CreateInfoMessage(e.Message);
            }
        }

        private void ChangeMethodCounterCapacity(AssemblyDefinition assemblyDefinition, int capacity)
        {
            var counterType = assemblyDefinition.MainModule.GetType("CodeCoverage.Counter.MethodCounter");
            // A counter type with no methods has no constant to patch, so its capacity is left as
            // it is.
            if (!counterType.HasMethods)
            {
                Context.LogMessage("MethodCounter has no methods");
                return;
            }

            var maxSizeField = counterType.Fields.FirstOrDefault(f => f.Name == "MAX_SIZE");
            if (maxSizeField is null || !maxSizeField.IsStatic || maxSizeField.FieldType is null ||
                maxSizeField.FieldType.FullName != "System.Int32") return;

            foreach (var ctor in counterType.Methods)
            {
                if (!ctor.HasBody)
                {
                    continue;
                }

                var instructions = ctor.Body.Instructions;
                // Searches all methods of the type for an ldc.i4 that is directly followed by an
                // instruction whose operand is MAX_SIZE. It replaces that constant with the
                // capacity, and only the first match is changed.
                for (var i = 0; i < instructions.Count - 1; i++)
                {
                    var instruction = instructions[i];
                    var nextInstruction = instructions[i + 1];
                    if (instruction.OpCode != OpCodes.Ldc_I4 || nextInstruction.Operand != maxSizeField)
                    {
                        continue;
                    }

                    instruction.Operand = capacity;
                    return;
                }
            }
        }
    }
}
