/*
 * Describes a compile-time API profile: which reference assemblies, managed defines and compiler
 * arguments to use, with defaults that subclasses override. Most reference lists are iterators.
 * ProfilePath and FacadesPath are therefore read only when a list is enumerated, and read again on
 * every enumeration.
 */
using NiceIO;
using System.Collections.Generic;
using System.Linq;

namespace Unity.IL2CPP.Common.Profiles
{
    public abstract class CompileTimeProfile : ProfileBase
    {
        public abstract IEnumerable<string> AdditionalManagedDefines { get; }

        public virtual IEnumerable<string> AdditionalMonoCSharpCompilerArguments
        {
            get
            {
                // Default pair of an SDK level and a language level; LegacyMonoProfile replaces
                // them with "-sdk:2" and "-langversion:4".
                yield return "-sdk:4.6";
                yield return "-langversion:6";
            }
        }

        public virtual bool SupportsFSharp { get { return true; } }

        public virtual bool SupportsWindowsRuntime { get { return true; } }

        public virtual IEnumerable<NPath> DefaultReferences
        {
            get
            {
                // Six core assemblies, all resolved inside ProfilePath; profiles without a usable
                // ProfilePath, such as EmptyApiProfile and NetStandardProfile, override this list.
                yield return ProfilePath.Combine("mscorlib.dll");
                yield return ProfilePath.Combine("System.dll");
                yield return ProfilePath.Combine("System.Core.dll");
                yield return ProfilePath.Combine("System.Runtime.Serialization.dll");
                yield return ProfilePath.Combine("System.Xml.dll");
                yield return ProfilePath.Combine("System.Xml.Linq.dll");
            }
        }

        /// <summary>
        /// Keeps every *.dll in ProfilePath whose name without extension is exactly "mscorlib" or
        /// starts with "System": System.Xml.dll is kept, Mono.Posix.dll is dropped.
        /// </summary>
        public virtual IEnumerable<NPath> AllReferences { get { return ProfilePath.Files("*.dll").Where(f => f.FileNameWithoutExtension == "mscorlib" || f.FileNameWithoutExtension.StartsWith("System")); } }

        public virtual IEnumerable<NPath> MinimumReferences
        {
            get
            {
                yield return ProfilePath.Combine("mscorlib.dll");
            }
        }

        public virtual IEnumerable<NPath> CompatibilityReferencesForNetStandard2
        {
            get
            {
                // Resolved under FacadesPath rather than ProfilePath, as are all the compatibility
                // lists.
                yield return FacadesPath.Combine("netstandard.dll");
            }
        }

        public virtual IEnumerable<NPath> CompatibilityReferencesForNetStandard2TypesMissingFromRuntimeProfile
        {
            get
            {
                yield return FacadesPath.Combine("System.Threading.Overlapped.dll");
                yield return FacadesPath.Combine("System.Security.SecureString.dll");
                yield return FacadesPath.Combine("System.Runtime.Serialization.Primitives.dll");
            }
        }

        /// <summary>
        /// Unlike the netstandard 2 list, this takes every *.dll in FacadesPath instead of fixed
        /// names.
        /// </summary>
        public virtual IEnumerable<NPath> CompatibilityReferencesForNetStandard1 { get { return FacadesPath.Files("*.dll"); } }

        public virtual IEnumerable<NPath> CompatibilityReferencesForNetStandard1TypesMissingFromRuntimeProfile
        {
            get
            {
                yield return FacadesPath.Combine("System.Security.Cryptography.Algorithms.dll");
                yield return FacadesPath.Combine("System.Runtime.InteropServices.RuntimeInformation.dll");
            }
        }

        /// <summary>
        /// Empty by default; NetStandard20Profile fills it from its shim directory and
        /// NetStandard1xProfile throws instead.
        /// </summary>
        public virtual IEnumerable<NPath> CompatibilityReferencesForNetFx { get { yield break; } }

        public virtual bool SupportsMcs { get { return true; } }
    }
}
