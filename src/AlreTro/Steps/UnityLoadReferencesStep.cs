/*
 * After the base step loads an assembly's references, this step checks whether any loaded assembly
 * is a Windows Runtime assembly or references one. If so, type-forwarder-only assemblies are kept.
 * Unless the rule set uses the default descriptor directory, four descriptor files from that
 * directory are also queued as resolution steps, and com is removed from the excluded features.
 */
using System.Linq;
using Mono.Cecil;
using AlreTro.Steps.Resolution;
using Mono.Linker.Steps;
using AlreTro.Utils;

namespace AlreTro.Steps
{
    public class UnityLoadReferencesStep: LoadReferencesStep
    {
        public new UnityLinkContext Context => (UnityLinkContext)base.Context;
        
        protected override void ProcessAssembly(AssemblyDefinition assembly)
        {
            base.ProcessAssembly(assembly);
            if (WindowsRuntimeAssembliesInUse())
            {
                Context.KeepTypeForwarderOnlyAssemblies = true;

                if (Context.RuleSet.UseDefaultDescriptorDirectory())
                    return;

                AddStepForDefaultDescriptor("System.Runtime.WindowsRuntime.xml");
                AddStepForDefaultDescriptor("Windows.xml");
                AddStepForDefaultDescriptor("mscorlib.xml");
                AddStepForDefaultDescriptor($"45/mscorlib.xml");

                // If com is excluded, the feature needs to be reenabled
                if (Context.IsFeatureExcluded("com"))
                {
                    Context.ExcludedFeatures = Context.ExcludedFeatures.Where(f => f != "com").ToArray();
                }
            }
        }
        
        private void AddStepForDefaultDescriptor(string name)
        {
            // Each descriptor becomes its own UnityResolveFromXmlStep, added through the
            // pipeline's resolution-step hook.
            Context.Pipeline.AddResolutionStep(new UnityResolveFromXmlStep(DescriptorDirectoryUtils.DefaultDirectory.Combine(name).FileMustExist()));
        }

        private bool WindowsRuntimeAssembliesInUse()
        {
            // Returns on the first match, checking each assembly's own name before its main
            // module's references; references held by other modules are not inspected.
            foreach (var assembly in Context.GetAssemblies())
            {
                if (assembly.Name.IsWindowsRuntime)
                    return true;

                foreach (var reference in assembly.MainModule.AssemblyReferences)
                {
                    if (reference.IsWindowsRuntime)
                        return true;   
                }
            }

            return false;
        }
    }
}
