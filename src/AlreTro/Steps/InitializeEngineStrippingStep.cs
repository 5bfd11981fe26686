/*
 * Prepares engine stripping in three steps. It initializes the stripping annotations with the
 * UnityEngine assembly, loads the module and type lists supplied by the editor into them, and then
 * registers dependencies for engine types used by scenes. The order matters, because the scene
 * pass reads the TypesInSceneData that loading fills in.
 */
using Mono.Cecil;
using AlreTro.EngineStripping;
using UnityEditorInternal;

namespace AlreTro.Steps
{
    public class InitializeEngineStrippingStep : BaseUnityStep
    {
        private readonly AssemblyDefinition _unityEngineAssembly;

        public InitializeEngineStrippingStep(AssemblyDefinition unityEngineAssembly)
        {
            _unityEngineAssembly = unityEngineAssembly;
        }

        protected override void Process()
        {
            Context.EngineStripping.Initialize(_unityEngineAssembly);
            LoadEditorData(Context);
            // This must follow LoadEditorData, which populates the scene type data this pass
            // enumerates.
            ProcessTypeInSceneData();
        }

        internal static void LoadEditorData(UnityLinkContext context)
        {
            var inputFile = context.EditorDataFile;
            // Without an editor data file nothing is loaded, and the scene pass sees only the data
            // the annotations already hold.
            if (inputFile == null)
            {
                return;
            }

            var editorToLinkerData = EditorDataUtils.Load(inputFile);
            EngineStrippingAnnotations annotations = context.Annotations.EngineStripping;

            // The force-exclude and force-include lists may be absent and are null-checked. The
            // native-type and scene-type lists are enumerated directly, so the loaded data must
            // supply them.
            if (editorToLinkerData.forceExcludeModules != null)
            {
                foreach (var forceExcludeModule in editorToLinkerData.forceExcludeModules)
                {
                    annotations.AddForceExcludeModule(forceExcludeModule);
                }
            }

            foreach (var item in editorToLinkerData.allNativeTypes)
            {
                annotations.AddNativeType(item);
            }

            foreach (var item in editorToLinkerData.typesInScenes)
            {
                annotations.AddTypeInScene(item);
            }

            if (editorToLinkerData.forceIncludeModules != null)
            {
                foreach (var forceIncludeModule in editorToLinkerData.forceIncludeModules)
                {
                    annotations.AddForceIncludeModule(forceIncludeModule);
                }
            }
        }

        void ProcessTypeInSceneData()
        {
            // will go through all types used by scenes and determine if we still need to keep the reference as natively referenced.
            using var typeInSceneDataItr = Context.Annotations.EngineStripping.TypesInSceneData.GetEnumerator();
            while (typeInSceneDataItr.MoveNext())
            {
                var item = typeInSceneDataItr.Current;

                // Don't strip types that are referenced from scene but only exist in native
                if (EditorDataUtils.IsNativeOnly(item) || EditorDataUtils.IsEditorType(item))
                {
                    // Native-only or editor types that lie outside engine modules are not handled
                    // here and fall through to the managed check below.
                    if (EditorDataUtils.IsTypeInEngineModule(item))
                    {
                        // The callback registers the base hierarchy only when the native
                        // dependency is accepted. The continue keeps the item from also being
                        // registered as managed.
                        Context.Annotations.EngineStripping.DeferOrRegisterDependency(item, () =>
                        {
                            if (Context.Annotations.EngineStripping.TryRegisterNativeDependency(item))
                            {
                                Context.Annotations.EngineStripping.RegisterNativeBaseHierarchyFor(item);
                            }
                        });
                        continue;
                    }
                }

                // Types that have managed information and sit in an engine module get the same
                // treatment, but through the managed dependency registration.
                if (EditorDataUtils.HasManagedTypeInformation(item) && EditorDataUtils.IsTypeInEngineModule(item))
                {
                    Context.Annotations.EngineStripping.DeferOrRegisterDependency(item, () =>
                    {
                        if (Context.Annotations.EngineStripping.TryRegisterManagedDependency(item))
                        {
                            Context.Annotations.EngineStripping.RegisterNativeBaseHierarchyFor(item);
                        }
                    });
                }
            }
        }
    }
}
