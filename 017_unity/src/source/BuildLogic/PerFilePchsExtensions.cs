using System;
using Bee.NativeProgramSupport;
using NiceIO;

namespace Unity.IL2CPP.Bee.BuildLogic
{
    // Extensions for Bee's PerFilePchs that allow conditions working with CompilationRequestConfiguration
    // instead of only NativeProgramConfiguration.
    public static class PerFilePchsExtensions
    {
        public static void Add(this PerFilePchs self, Func<CompilationRequestConfiguration, bool> condition1, Func<CompilationRequestConfiguration, bool> condition2, NPath header, params NPath[] sources)
        {
            self.Add(npc => condition1((CompilationRequestConfiguration)npc) && condition2((CompilationRequestConfiguration)npc), header, sources);
        }
    }
}
