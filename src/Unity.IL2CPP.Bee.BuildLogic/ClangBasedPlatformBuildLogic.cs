using System;
using Bee.NativeProgramSupport;
using Unity.IL2CPP.Api;

namespace Unity.IL2CPP.Bee.BuildLogic
{
    /// <summary>
    /// Base for clang-built platforms. Every override here adds nothing, so a subclass overrides
    /// only what its platform needs.
    /// </summary>
    public abstract class ClangBasedPlatformBuildLogic : PlatformBuildLogic
    {
        protected ClangBasedPlatformBuildLogic(EnvironmentData environmentData) : base(environmentData)
        {
        }

        public override void ApplySettingsValidForAllPrograms(NativeProgram program)
        {
        }

        public override void ConfigureGeneratedCodeProgram(NativeProgram generatedCodeProgram)
        {
        }

        public override void ConfigureReusableNativePrograms(ReusableNativePrograms reusableNativePrograms)
        {
        }

        /// <summary>
        /// Returns an empty array rather than null, so callers can iterate without a check.
        /// </summary>
        public override WarningAndPolicy[] WarningPoliciesFor(CompilationRequestConfiguration config)
        {
            return Array.Empty<WarningAndPolicy>();
        }
    }
}
