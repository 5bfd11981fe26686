/*
 * Sets the Copy action on a supplied list of assembly paths and on UnityEngine, so the linker
 * keeps those assemblies as they are instead of trimming them.
 */
using System.Collections.Generic;
using Mono.Cecil;
using NiceIO;

namespace AlreTro.Steps
{
    public class CopyModeStep : BaseUnityStep
    {
        private readonly List<string> _assemblies;

        public CopyModeStep(List<string> assemblies)
        {
            _assemblies = assemblies;
        }

        protected override void Process()
        {
            SetupAssemblies();
            SetupUnityEngine();
        }

        private void SetupAssemblies()
        {
            // A null list means there are no extra assemblies, and UnityEngine is still handled.
            if (_assemblies == null)
            {
                return;
            }

            foreach (var file in _assemblies)
            {
                var assemblyDefinition = Context.ResolvePath(file.ToNPath());
                Context.SetAction(assemblyDefinition, Mono.Linker.AssemblyAction.Copy);
            }
        }

        private void SetupUnityEngine()
        {
            // When no UnityEngine assembly can be resolved, the exception is swallowed and the
            // step ends without an error.
            try
            {
                var defaultHandler = Context.Resolve(new AssemblyNameReference("UnityEngine", null));
                Context.SetAction(defaultHandler, Mono.Linker.AssemblyAction.Copy);
            }
            catch (AssemblyResolutionException)
            {
            }
        }
    }
}
