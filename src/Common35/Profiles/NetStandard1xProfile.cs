/*
 * Shared base for netstandard 1.x profiles. They need no netstandard 1 compatibility assemblies
 * (both lists are empty), while netstandard 2 and .NET Framework compatibility are not supported.
 */
using NiceIO;
using System.Collections.Generic;

namespace Unity.IL2CPP.Common.Profiles
{
    public abstract class NetStandard1xProfile : NetStandardProfile
    {
        /// <summary>
        /// Plain getters, so NotSupportedException is raised on reading the property, before any
        /// enumeration.
        /// </summary>
        public override IEnumerable<NPath> CompatibilityReferencesForNetStandard2 { get { throw new System.NotSupportedException(); } }

        public override IEnumerable<NPath> CompatibilityReferencesForNetStandard2TypesMissingFromRuntimeProfile { get { throw new System.NotSupportedException(); } }

        public override IEnumerable<NPath> CompatibilityReferencesForNetStandard1 { get { yield break; } }

        public override IEnumerable<NPath> CompatibilityReferencesForNetStandard1TypesMissingFromRuntimeProfile { get { yield break; } }

        public override IEnumerable<NPath> CompatibilityReferencesForNetFx { get { throw new System.NotSupportedException(); } }
    }
}
