using System;
using Bee.NativeProgramSupport;
using NiceIO;

namespace Unity.IL2CPP.Bee.BuildLogic
{
    // Extensions for Bee's compiler and linker SettingsCustomizations<T> that allow conditions and
    // customizations working with CompilationRequestConfiguration instead of only NativeProgramConfiguration.
    public static class SettingsCustomizationsExtensions
    {
        /// <summary>
        /// Every configuration reaching these customizers is cast with a hard cast. A configuration
        /// of another type throws InvalidCastException instead of being skipped.
        /// </summary>
        public static void Add<TSettings>(this SettingsCustomizations<TSettings> self, Func<CompilationRequestConfiguration, TSettings, TSettings> customizer)
        {
            // The condition is always true, so the customizer runs for every configuration.
            self.Add(_ => true, (npc, settings) => customizer((CompilationRequestConfiguration)npc, settings));
        }

        public static void Add<TSettings>(this SettingsCustomizations<TSettings> self, Func<CompilationRequestConfiguration, bool> condition, Func<TSettings, TSettings> customizer)
        {
            self.Add(npc => condition((CompilationRequestConfiguration)npc), (npc, settings) => customizer(settings));
        }

        public static void Add<TSettings>(this SettingsCustomizations<TSettings> self, Func<CompilationRequestConfiguration, bool> condition, Func<CompilationRequestConfiguration, TSettings, TSettings> customizer)
        {
            self.Add(npc => condition((CompilationRequestConfiguration)npc), (npc, settings) => customizer((CompilationRequestConfiguration)npc, settings));
        }

        /// <summary>
        /// The conditions are joined with &amp;&amp;, so condition2 runs only when condition1
        /// holds. Callers put the platform check first.
        /// </summary>
        public static void Add<TSettings>(this SettingsCustomizations<TSettings> self, Func<CompilationRequestConfiguration, bool> condition1, Func<CompilationRequestConfiguration, bool> condition2, Func<TSettings, TSettings> customizer)
        {
            // This forwards to the single-condition overload above, which does the cast.
            self.Add(c => condition1(c) && condition2(c), customizer);
        }

        public static void Add<TSettings>(this SettingsCustomizations<TSettings> self, Func<CompilationRequestConfiguration, bool> condition1, Func<CompilationRequestConfiguration, bool> condition2, Func<CompilationRequestConfiguration, TSettings, TSettings> customizer)
        {
            self.Add(c => condition1(c) && condition2(c), customizer);
        }

        /// <summary>
        /// The source list is passed on unchanged, together with the cast condition.
        /// </summary>
        public static void Add<TSettings>(this SettingsCustomizations<TSettings> self, Func<CompilationRequestConfiguration, bool> condition, Func<TSettings, TSettings> customizer, params NPath[] sources) where TSettings : CLikeCompilerSettings
        {
            CLikeCompilerSettingsExtensions.Add(self, npc => condition((CompilationRequestConfiguration)npc), customizer, sources);
        }
    }
}
