/*
 * Base for runtime profiles that target the older Mono (IsProfileForNewMono false), with SDK 2 and
 * language 4 compiler settings and the NET20 define. Facades are absent: HasFacadesPath is false,
 * and FacadesPath and the netstandard compatibility lists throw NotSupportedException.
 */
using Unity.IL2CPP.Common;
using System.Collections.Generic;
using NiceIO;
using System;

namespace Unity.IL2CPP.Common.Profiles
{
    public abstract class LegacyMonoProfile : RuntimeProfile
    {
        public override bool IsProfileForNewMono { get { return false; } }

        public override bool SupportsFSharp { get { return false; } }

        public override bool SupportsWindowsRuntime { get { return false; } }

        public override bool HasFacadesPath { get { return false; } }

        /// <summary>
        /// A plain getter rather than an iterator, so the exception is raised as soon as the
        /// property is read.
        /// </summary>
        public override NPath FacadesPath { get { throw new NotSupportedException(); } }

        public override IEnumerable<string> AdditionalMonoCSharpCompilerArguments
        {
            get
            {
                yield return "-sdk:2";
                yield return "-langversion:4";
            }
        }

        public override IEnumerable<string> AdditionalManagedDefines
        {
            get
            {
                // LegacyUnityProfile replaces this list with "UNITY"; Net20Profile yields "NET20"
                // again itself.
                yield return "NET20";
            }
        }

        public override IEnumerable<NPath> CompatibilityReferencesForNetStandard2 { get { throw new NotSupportedException(); } }

        public override IEnumerable<NPath> CompatibilityReferencesForNetStandard2TypesMissingFromRuntimeProfile { get { throw new NotSupportedException(); } }

        public override IEnumerable<NPath> CompatibilityReferencesForNetStandard1 { get { throw new NotSupportedException(); } }
    }
}
