/*
 * Replaces the bodies of methods flagged for stubbing with code that throws an exception carrying
 * a fixed message. Process first resets a per-module cache of exception constructors, then walks
 * the stubbed-token annotations, skips the methods the rules leave intact, and rewrites the rest.
 * The constructor comes from System.Exception in the assembly that defines the module's object
 * type, and it is imported into the target module when it lives elsewhere.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Linker;

namespace AlreTro.Steps
{
    internal class StubifyStep : BaseUnityStep
    {
        /// <summary>
        /// Keyed by the module being rewritten, so each module resolves and imports the constructor
        /// once. Initialize recreates the dictionary at the start of every Process.
        /// </summary>
        private Dictionary<ModuleDefinition, MethodReference> _importedExceptionCtors;
        protected override void Process()
        {
            Initialize();
            ProcessStubbedMethods();
        }

        private void Initialize()
        {
            _importedExceptionCtors = new Dictionary<ModuleDefinition, MethodReference>();
        }

        private void ProcessStubbedMethods()
        {
            foreach (var token in Annotations.StubbedTokens.Where(token => token.Key is MethodDefinition))
            {
                // A method that marking reached keeps its body when its action is IfNotUsed. Any
                // other non-None action stubs it, whether it is marked or not.
                if (Annotations.IsMarked(token.Key) && token.Value == StubAction.IfNotUsed) continue;
                if (token.Value == StubAction.None)
                    continue;

                var method = (MethodDefinition)token.Key;

                var preservation = GetFirstPreservation(method.DeclaringType);
                // Preservation of All or Methods, found on the declaring type or on the nearest
                // preserved enclosing type of a nested one, protects every method body in it.
                if (preservation == TypePreserve.All || preservation == TypePreserve.Methods)
                    continue;

                StubifyMethod(method);
            }
        }

        private void StubifyMethod(MethodDefinition method)
        {
            if (!method.HasBody)
                return;
            // Instructions, handlers, locals and debug scopes are all dropped so nothing refers to
            // the old code. The body then becomes ldstr, newobj, throw: newobj consumes the pushed
            // string as its single argument, and throw ends the method, so no ret is needed.
            method.Body.Instructions.Clear();
            method.Body.ExceptionHandlers.Clear();
            method.Body.Variables.Clear();

            if (method.DebugInformation != null)
            {
                method.DebugInformation.SequencePoints.Clear();
                if (method.DebugInformation.Scope != null)
                {
                    method.DebugInformation.Scope.Variables.Clear();
                    method.DebugInformation.Scope.Constants.Clear();
                    method.DebugInformation.Scope = null;
                }
            }

            var iLProcessor = method.Body.GetILProcessor();
            method.Body.Instructions.Add(iLProcessor.Create(OpCodes.Ldstr, "Error: called method that was explicitly stubbed by a link xml file"));
            method.Body.Instructions.Add(iLProcessor.Create(OpCodes.Newobj, GetImportedExceptionCtor(method.DeclaringType)));
            method.Body.Instructions.Add(iLProcessor.Create(OpCodes.Throw));
        }

        private MethodReference GetImportedExceptionCtor(TypeDefinition type)
        {
            if (_importedExceptionCtors.TryGetValue(type.Module, out MethodReference methodReference))
                return methodReference;

            var exceptionType = type.Module.TypeSystem.Object.Resolve().Module.Assembly;
            var exceptionTypeDef = exceptionType.MainModule.GetType("System.Exception");
            if (exceptionTypeDef == null)
                throw new InvalidOperationException("Unable to resolve System.Exception in " + exceptionType.Name.Name);

            // Takes the first constructor with exactly one parameter, which receives the message
            // loaded by ldstr.
            var ctor = exceptionTypeDef.Methods.First(m => m.Name == ".ctor" && m.Parameters.Count == 1);
            if (ctor.DeclaringType.Module == type.Module)
            {
                _importedExceptionCtors.Add(type.Module, ctor);
                return ctor;
            }

            var importedCtor = type.Module.ImportReference(ctor);
            _importedExceptionCtors.Add(type.Module, importedCtor);
            return importedCtor;
        }

        private TypePreserve GetFirstPreservation(TypeDefinition type)
        {
            if (Annotations.IsPreserved(type))
                return Annotations.GetPreserve(type);

            return type.DeclaringType == null ? TypePreserve.Nothing : GetFirstPreservation(type.DeclaringType);
        }
    }
}
