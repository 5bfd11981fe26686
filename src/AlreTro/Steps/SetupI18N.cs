/*
 * Finds the loaded assemblies whose names start with I18N and marks each of them Copy. It then
 * queues a PreserveCalendarsStep after DynamicDependencyLookupStep, built from a flag set derived
 * from those assemblies. When none are loaded, the step returns without touching the pipeline.
 */
using System;
using System.Linq;
using System.Xml.XPath;
using Mono.Cecil;
using Mono.Linker;
using Mono.Linker.Steps;

namespace AlreTro.Steps
{
    public class SetupI18N : BaseUnityStep
    {
        static I18nAssemblies EnumValueFromAssemblyList(AssemblyDefinition[] i18nAssemblies)
        {
            // Starts from zero and ORs in one flag per assembly. For example, I18N.CJK plus
            // I18N.West yields CJK | West, while the base I18N assembly adds None and so leaves
            // the value unchanged.
            I18nAssemblies result = 0;
            foreach (var i18nAssembly in i18nAssemblies)
            {
                result |= EnumValueForAssembly(i18nAssembly);
            }

            return result;

            I18nAssemblies EnumValueForAssembly(AssemblyDefinition asm)
            {
                switch (asm.Name.Name)
                {
                    case "I18N":
                        return I18nAssemblies.None;
                    case "I18N.CJK":
                        return I18nAssemblies.CJK;
                    case "I18N.MidEast":
                        return I18nAssemblies.MidEast;
                    case "I18N.Other":
                        return I18nAssemblies.Other;
                    case "I18N.Rare":
                        return I18nAssemblies.Rare;
                    case "I18N.West":
                        return I18nAssemblies.West;
                    default:
                        // Any other name beginning with I18N throws here, which aborts Process
                        // before the calendar step is added.
                        throw new ArgumentException("Unhandled assembly : " + asm.Name.Name);
                }
            }
        }

        protected override void Process()
        {
            var foundAssemblies = Context.GetAssemblies().Where(asm => asm.Name.Name.StartsWith("I18N")).ToArray();
            if (!foundAssemblies.Any())
                return;

            foreach (var foundAssembly in foundAssemblies)
            {
                Context.SetAction(foundAssembly, AssemblyAction.Copy);
            }

            Context.Pipeline.AddStepAfter(typeof(DynamicDependencyLookupStep), new PreserveCalendarsStep(EnumValueFromAssemblyList(foundAssemblies)));
        }
    }
}
