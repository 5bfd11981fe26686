/*
 * Netstandard 2.0 profile: it needs no netstandard 2 compatibility assemblies. Its netstandard 1
 * and .NET Framework compatibility shims come from directories that NetStandardInstall gives for
 * its version.
 */
using NiceIO;
using System;
using System.Collections.Generic;

namespace Unity.IL2CPP.Common.Profiles
{
    public class NetStandard20Profile : NetStandardProfile
    {
        /// <summary>
        /// Three-part version, but Name uses only major and minor.
        /// </summary>
        public override Version Version { get { return new Version(2, 0, 0); } }

        public override IEnumerable<NPath> CompatibilityReferencesForNetStandard2 { get { yield break; } }

        public override IEnumerable<NPath> CompatibilityReferencesForNetStandard2TypesMissingFromRuntimeProfile { get { yield break; } }

        /// <summary>
        /// This getter is not an iterator, so the shim directory is looked up as soon as the
        /// property is read.
        /// </summary>
        public override IEnumerable<NPath> CompatibilityReferencesForNetStandard1 { get { return NetStandardInstall.NetStandard1CompatShimsDirectoryFor(Version).Files("*.dll"); } }

        public override IEnumerable<NPath> CompatibilityReferencesForNetStandard1TypesMissingFromRuntimeProfile { get { yield break; } }

        public override IEnumerable<NPath> CompatibilityReferencesForNetFx { get { return NetStandardInstall.FrameworkCompatShimsDirectoryFor(Version).Files("*.dll"); } }
    }
}
