using System.Linq;
using Mono.Cecil;

namespace AlreTro.Steps.Resolution
{
    // This is a stripping feature that includes and remembers the need for type information whenever we detect usage of
    // assemblies that are Windows Runtime assemblies or reference them.
    public class WindowsRuntimeSupportStep : BaseUnityStep
    {
        protected override void Process()
        {
            if (WindowsRuntimeAssembliesInUse())
            {
                // This is only ever switched on here, never back off.
                Context.KeepTypeForwarderOnlyAssemblies = true;

                // The default descriptors are queued here only when the rule set does not already
                // use the default directory.
                if (!LinkerOptions.RuleSet.UseDefaultDescriptorDirectory())
                {
                    AddStepForDefaultDescriptor("System.Runtime.WindowsRuntime.xml");
                    AddStepForDefaultDescriptor("Windows.xml");
                    AddStepForDefaultDescriptor("mscorlib.xml");
                    AddStepForDefaultDescriptor("45/mscorlib.xml");

                    // These descriptors might reference some of the winmds... so don't exclude "com".
                    if (Context.IsFeatureExcluded("com"))
                        Context.ExcludedFeatures = Context.ExcludedFeatures.Where(f => f != "com").ToArray();
                }
            }
        }

        private void AddStepForDefaultDescriptor(string name)
        {
            // Each descriptor becomes its own resolution step, appended to the pipeline in call
            // order.
            Context.Pipeline.AddResolutionStep(new UnityResolveFromXmlStep(DescriptorDirectoryUtils.DefaultDirectory.Combine(name).FileMustExist()));
        }

        /// <summary>
        /// True if any assembly is itself Windows Runtime or references one. Stops at the first
        /// match; no assemblies gives false.
        /// </summary>
        private bool WindowsRuntimeAssembliesInUse()
        {
            foreach (var assemblyDef in Context.GetAssemblies())
            {
                if (assemblyDef.Name.IsWindowsRuntime)
                    return true;

                // Only references of the main module are checked.
                foreach (var assemblyRef in assemblyDef.MainModule.AssemblyReferences)
                {
                    if (assemblyRef.IsWindowsRuntime)
                        return true;
                }
            }

            return false;
        }
    }
}
