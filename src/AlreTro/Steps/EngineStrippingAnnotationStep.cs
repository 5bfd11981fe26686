/*
 * Scans every engine module for members that carry the RequiredByNative marker and records each
 * hit against its module in the engine-stripping annotations. Process walks the modules.
 * ProcessEngineModule checks the assembly and the main module, then hands each defined type to
 * ProcessType. ProcessType checks the type and its fields, properties, events and methods.
 */
using Mono.Cecil;
using Unity.Cecil.Awesome;
using AlreTro.EngineStripping;

namespace AlreTro.Steps
{
    public class EngineStrippingAnnotationStep : BaseUnityStep
    {
        protected override void Process()
        {
            foreach (var module in Context.EngineStripping.GetModules())
            {
                ProcessEngineModule(Context, module);
            }
        }

        public static void ProcessEngineModule(UnityLinkContext context, EngineModule module)
        {
            // Assembly-level and module-level attributes are checked separately because they sit
            // on different providers.
            RecordIfHasRequiredByNative(context, module, module.Assembly);
            RecordIfHasRequiredByNative(context, module, module.Assembly.MainModule);

            var allTypes = module.Assembly.AllDefinedTypes();
            foreach (var type in allTypes)
            {
                ProcessType(context, module, type);
            }
        }

        static void ProcessType(UnityLinkContext context, EngineModule module, TypeDefinition type)
        {
            RecordIfHasRequiredByNative(context, module, type);
         
            foreach (var field in type.Fields)
            {
                RecordIfHasRequiredByNative(context, module, field);
            }
         
            foreach (var property in type.Properties)
            {
                RecordIfHasRequiredByNative(context, module, property);
            }
         
            foreach (var @event in type.Events)
            {
                RecordIfHasRequiredByNative(context, module, @event);
            }
         
            foreach (var method in type.Methods)
            {
                RecordIfHasRequiredByNative(context, module, method);
            }
        }

        /// <summary>
        /// Every level of the walk calls this, and a provider without the marker is simply skipped.
        /// </summary>
        static void RecordIfHasRequiredByNative(UnityLinkContext context, EngineModule module, ICustomAttributeProvider provider)
        {
            if (Utilities.HasRequiredByNative(provider))
                context.Annotations.EngineStripping.RegisterRequiredByNative(module, provider);
        }
    }
}
