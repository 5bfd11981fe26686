/*
 * An AOT-friendly runtime profile rooted at the "Tiny" folder of CommonPaths.Il2CppBuild, with no
 * facades path. Its default, minimum and full reference sets are all the single mscorlib.dll in
 * that folder, and it turns off F#, Windows Runtime and Mcs support. Every netstandard
 * compatibility reference property throws NotSupportedException, so callers must not ask for them
 * with this profile.
 */
using System.Collections.Generic;
using System.Linq;
using NiceIO;

namespace Unity.IL2CPP.Common.Profiles
{
    public class UnityTinyProfile : RuntimeProfile
    {
        public override IEnumerable<string> AdditionalManagedDefines
        {
            get
            {
                yield return "UNITY_TINY";
            }
        }

        public override IEnumerable<string> AdditionalCppDefines
        {
            get
            {
                yield return "UNITY_TINY";
            }
        }

        public override string Name
        {
            get { return "UnityTiny"; }
        }

        public override NPath ProfilePath
        {
            get { return CommonPaths.Il2CppBuild.Combine("Tiny"); }
        }

        /// <summary>
        /// With facades off, SearchDirectories yields only ProfilePath, and GenerateMonoPathValue
        /// adds only that path.
        /// </summary>
        public override bool HasFacadesPath { get { return false; } }

        public override IEnumerable<NPath> DefaultReferences
        {
            get
            {
                yield return ProfilePath.Combine("mscorlib.dll");
            }
        }

        /// <summary>
        /// Reuses DefaultReferences, so minimum and default references are the same one file.
        /// </summary>
        public override IEnumerable<NPath> MinimumReferences { get { return DefaultReferences; } }
        public override IEnumerable<string> AdditionalMonoCSharpCompilerArguments { get { return Enumerable.Empty<string>(); } }

        public override bool SupportsFSharp { get { return false; } }
        public override bool SupportsWindowsRuntime { get { return false; } }

        public override IEnumerable<NPath> AllReferences
        {
            get { return DefaultReferences; }
        }

        public override IEnumerable<NPath> CompatibilityReferencesForNetStandard2
        {
            // These getters are not iterators, so the exception is thrown as soon as the property
            // is read, not when it is enumerated.
            get { throw new System.NotSupportedException(); }
        }

        public override IEnumerable<NPath> CompatibilityReferencesForNetStandard2TypesMissingFromRuntimeProfile
        {
            get { throw new System.NotSupportedException(); }
        }

        public override IEnumerable<NPath> CompatibilityReferencesForNetStandard1
        {
            get { throw new System.NotSupportedException(); }
        }

        public override IEnumerable<NPath> CompatibilityReferencesForNetStandard1TypesMissingFromRuntimeProfile
        {
            get { throw new System.NotSupportedException(); }
        }

        /// <summary>
        /// AOT-friendly like UnityAot; the base Mono.Security.dll dependency is still resolved
        /// under the Tiny folder.
        /// </summary>
        public override bool IsAotFriendly { get { return true; } }
        public override bool HasProfilePath { get { return true; } }
        public override bool SupportsMcs { get { return false; } }
    }
}
