/*
 * Picks the Bee CodeGen setting for a build configuration by name; the typed overload reuses the
 * string mapping.
 */
using Bee.NativeProgramSupport;
using Bee.Core.Stevedore;

using Bee.Tools;
using Unity.IL2CPP.Api;

namespace Unity.IL2CPP.Bee.BuildLogic
{
    public static class BeeCodeGens
    {
        /// <summary>
        /// Goes through ToString, so the configuration's text must equal a case below to get
        /// anything but the Release default.
        /// </summary>
        public static CodeGen For(BuildConfiguration buildConfiguration)
        {
            return For(buildConfiguration.ToString());
        }
        
        public static CodeGen For(string buildConfiguration)
        {
            // Matching is exact and case-sensitive. ReleaseSize shares ReleasePlus codegen, and
            // any other name (e.g. "debug", or null) falls to Release.
            switch (buildConfiguration)
            {
                case "Debug":
                    return CodeGen.Debug;
                case "Release":
                    return CodeGen.Release;
                case "ReleasePlus":
                case "ReleaseSize":
                    return CodeGen.ReleasePlus;
                default:
                    return CodeGen.Release;
            }
        }
    }
}
