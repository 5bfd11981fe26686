/*
 * Build logic that applies no platform-specific compiler, linker or program settings, silences no
 * warnings, and reports no platform.
 */
using System;
using Bee.NativeProgramSupport;
using Unity.IL2CPP.Api;
using Bee.Core;
using NiceIO;

namespace Unity.IL2CPP.Bee.BuildLogic
{
    public class PlatformAgnosticBuildLogic : PlatformBuildLogic
    {
        public PlatformAgnosticBuildLogic(EnvironmentData environmentData) : base(environmentData)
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

        public override WarningAndPolicy[] WarningPoliciesFor(CompilationRequestConfiguration config)
        {
            // No warning is silenced, so the compiler's default warning handling applies.
            return Array.Empty<WarningAndPolicy>();
        }

        /// <summary>
        /// Platform is null because this logic is not tied to any one platform.
        /// </summary>
        public override Platform Platform => null;
    }
}
