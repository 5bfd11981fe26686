/*
 * When the root strategy treats all roots as strict, every loaded assembly that is not core and
 * not a Unity engine module or facade is set to Copy, so it is kept whole rather than trimmed.
 * Under any other strategy the step changes nothing.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;
using Mono.Cecil;
using Mono.Linker;
using Unity.Cecil.Visitor;
using AlreTro.Modification;
using AlreTro.Modification.Actions;
using AlreTro.Steps.Resolution;
using AlreTro.Utils;
using IStep = Mono.Linker.Steps.IStep;

namespace AlreTro.Steps
{
    public class SetupAndRegisterUnityRootsSteps2 : BaseUnityStep
    {
        protected override void Process()
        {
            if (Context.UnityRootStrategy == Api.UnityRootResolutionStrategy.TreatAllRootsAsStrictRoots)
            {
                foreach (var nonCoreNonEngine in GetNonCoreAndNonEngineAssemblies())
                {
                    Context.SetAction(nonCoreNonEngine, AssemblyAction.Copy);
                }
            }
        }

        IEnumerable<AssemblyDefinition> GetNonCoreAndNonEngineAssemblies()
        {
            return Context.GetAssemblies().Where(a => !AssemblyUtils.IsCore(a) && !AssemblyUtils.IsUnityEngineModule(a) && !AssemblyUtils.IsUnityEngineFacade(a));
        }
    }
}
