/*
 * Generates stub bodies for types and methods that the linker could not resolve, so that calling
 * one throws System.Exception with a message naming the missing method. MarkAssemblyOfType lets
 * other code mark the module that holds a given type.
 */
using Mono.Cecil;
using Mono.Linker;
using Mono.Linker.Steps;
using Unity.IL2CPP.Common;

namespace AlreTro.Steps
{
    public class AddUnresolvedStubsStep : BaseUnityStep
    {
        public const string ExceptionMessagePrefix = "Error: called non-existent method";

        protected override void Process()
        {
            new MissingMethodStubber().AddMethodStubs(
                Context.GetAssemblies(), Context.UnresolvedTypes,
                Context.UnresolvedMethods, "System.Exception", UnresolvedMethodExceptionMessageFor, true);
        }

        internal static void MarkAssemblyOfType(UnityLinkContext context, TypeReference type)
        {
            var module = MissingMethodStubber.GetTypeModule(type, context.GetAssemblies());
            context.Annotations.Mark(module, UnityDependencyInfo.Todo);
        }

        private string UnresolvedMethodExceptionMessageFor(MethodReference method)
        {
            // For example, a missing Foo.Bar() yields "Error: called non-existent method
            // System.Void Foo::Bar()".
            return $"{ExceptionMessagePrefix} {method.FullName}";
        }
    }
}
