/*
 * Profile with no assemblies, defines or compiler arguments, and with F# and Windows Runtime
 * support switched off. ProfilePath is null and HasProfilePath is false. DefaultReferences and
 * AllReferences are therefore overridden with empty sequences instead of the base lists that
 * combine paths under ProfilePath.
 */
using System.Linq;
using NiceIO;
using System.Collections.Generic;

namespace Unity.IL2CPP.Common.Profiles
{
    public class EmptyApiProfile : CompileTimeProfile
    {
        public override IEnumerable<string> AdditionalManagedDefines { get { return Enumerable.Empty<string>(); } }

        public override string Name { get { return "Empty"; } }
        public override NPath ProfilePath { get { return null; } }
        public override bool HasProfilePath { get { return false; } }
        public override bool HasFacadesPath { get { return false; } }
        public override IEnumerable<NPath> DefaultReferences { get { return Enumerable.Empty<NPath>(); } }
        /// <summary>
        /// Empty, so the base "-sdk:4.6" and "-langversion:6" pair is not used.
        /// </summary>
        public override IEnumerable<string> AdditionalMonoCSharpCompilerArguments { get { return Enumerable.Empty<string>(); } }
        public override bool SupportsFSharp { get { return false; } }
        public override bool SupportsWindowsRuntime { get { return false; } }
        public override IEnumerable<NPath> AllReferences { get { return Enumerable.Empty<NPath>(); } }
        /// <summary>
        /// The compatibility lists are empty too, in line with HasFacadesPath being false.
        /// </summary>
        public override IEnumerable<NPath> CompatibilityReferencesForNetStandard2 { get { return Enumerable.Empty<NPath>(); } }
        public override IEnumerable<NPath> CompatibilityReferencesForNetStandard2TypesMissingFromRuntimeProfile { get { return Enumerable.Empty<NPath>(); } }
        public override IEnumerable<NPath> CompatibilityReferencesForNetStandard1 { get { return Enumerable.Empty<NPath>(); } }
        public override IEnumerable<NPath> CompatibilityReferencesForNetStandard1TypesMissingFromRuntimeProfile { get { return Enumerable.Empty<NPath>(); } }
    }
}
