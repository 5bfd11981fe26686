/*
 * Keeps one shared instance of each known profile and resolves profiles by type or by name, plus
 * extension helpers that operate on any profile. The first name lookup scans this assembly for
 * every non-abstract ProfileBase subclass, creates one instance of each, and files it under its
 * lower-cased Name. Because RuntimeProfile derives from CompileTimeProfile, a runtime profile is
 * filed in both dictionaries. Lookups by Type skip that cache and build a new instance on each
 * call. The extensions search a profile's directories for a file and build a MONO_PATH value from
 * its profile and facades paths.
 */
using System.Linq;
using System;
using System.Collections.Generic;
using NiceIO;
using Unity.IL2CPP.Portability;

namespace Unity.IL2CPP.Common.Profiles
{
    public static class Profile
    {
        public static readonly RuntimeProfile LegacyUnity = new LegacyUnityProfile();
        public static readonly RuntimeProfile Net20 = new Net20Profile();
        public static readonly RuntimeProfile Net45 = new Net45Profile();
        public static readonly RuntimeProfile UnityJit = new UnityJitProfile();
        public static readonly RuntimeProfile UnityAot = new UnityAotProfile();
        public static readonly RuntimeProfile UnityTiny = new UnityTinyProfile();
        public static readonly CompileTimeProfile Net471Api = new Net471ApiProfile();
        public static readonly NetStandardProfile Netstandard20 = new NetStandard20Profile();
        public static readonly NetStandardProfile Netstandard10 = new NetStandard10Profile();
        public static readonly NetStandardProfile Netstandard11 = new NetStandard11Profile();
        public static readonly NetStandardProfile Netstandard12 = new NetStandard12Profile();
        public static readonly NetStandardProfile Netstandard13 = new NetStandard13Profile();
        public static readonly NetStandardProfile Netstandard14 = new NetStandard14Profile();
        public static readonly NetStandardProfile Netstandard15 = new NetStandard15Profile();
        public static readonly NetStandardProfile Netstandard16 = new NetStandard16Profile();
        public static readonly CompileTimeProfile Empty = new EmptyApiProfile();

        /// <summary>
        /// Both dictionaries are built together by CacheKnownProfilesIfNeeded and stay null until
        /// the first lookup by name; keys are lower-cased profile names.
        /// </summary>
        private static Dictionary<string, RuntimeProfile> _allRuntimeProfiles;
        private static Dictionary<string, CompileTimeProfile> _allCompileTimeProfiles;

        public static ProfileBase GetProfile(Type profileType)
        {
            return GetProfile<ProfileBase>(profileType);
        }

        /// <summary>
        /// Creates a new instance on every call with the parameterless constructor; the cast throws
        /// InvalidCastException if profileType is not a T.
        /// </summary>
        public static T GetProfile<T>(Type profileType) where T : ProfileBase
        {
            return (T)Activator.CreateInstance(profileType);
        }

        public static CompileTimeProfile GetCompileTimeProfile(Type profileType)
        {
            return GetProfile<CompileTimeProfile>(profileType);
        }

        /// <summary>
        /// Matching ignores case because both the stored keys and the argument are lower-cased, so
        /// "UnityAot" and "unityaot" return the same cached instance; an unknown name throws and
        /// lists the available keys.
        /// </summary>
        public static CompileTimeProfile GetCompileTimeProfile(string name)
        {
            // An empty name is reported with ArgumentNullException too.
            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullException(nameof(name));

            CacheKnownProfilesIfNeeded();

            CompileTimeProfile profile;
            if (!_allCompileTimeProfiles.TryGetValue(name.ToLower(), out profile))
                throw new ArgumentException($"Unknown compile profile : {name}.  Available profiles were : {_allCompileTimeProfiles.Keys.AggregateWithComma()}");

            return profile;
        }

        public static RuntimeProfile GetRuntimeProfile(Type profileType)
        {
            return GetProfile<RuntimeProfile>(profileType);
        }

        /// <summary>
        /// Same lookup as GetCompileTimeProfile(string), but against the runtime dictionary, so
        /// only RuntimeProfile subclasses are found.
        /// </summary>
        public static RuntimeProfile GetRuntimeProfile(string name)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullException(nameof(name));

            CacheKnownProfilesIfNeeded();

            RuntimeProfile profile;
            if (!_allRuntimeProfiles.TryGetValue(name.ToLower(), out profile))
                throw new ArgumentException($"Unknown runtime profile : {name}.  Available profiles were : {_allRuntimeProfiles.Keys.AggregateWithComma()}");

            return profile;
        }

        /// <summary>
        /// Returns the first existing match in SearchDirectories order, which is the profile path
        /// before the facades path, or null when no directory holds the file.
        /// </summary>
        public static NPath FindAssemblyInSearchDirectories(this ProfileBase profile, string fileName)
        {
            foreach (var directory in profile.SearchDirectories)
            {
                var potentialAssemblyPath = directory.Combine(fileName);
                if (potentialAssemblyPath.FileExists())
                    return potentialAssemblyPath;
            }

            return null;
        }

        public static bool ContainsFile(this ProfileBase profile, string fileName)
        {
            return FindAssemblyInSearchDirectories(profile, fileName) != null;
        }

        /// <summary>
        /// Example: with profile path P, facades path F and MONO_PATH set to X, includeExisting
        /// yields P, F, X joined by MonoPathSeparator; without it, only P and F joined.
        /// </summary>
        public static string GenerateMonoPathValue(this ProfileBase profile, bool includeExisting = false)
        {
            var pathSeparator = MonoInstall.MonoPathSeparator;
            var components = new List<string>();

            if (profile.HasProfilePath)
                components.Add(profile.ProfilePath.ToString());

            if (profile.HasFacadesPath)
                components.Add(profile.FacadesPath.ToString());

            var fullValue = components.AggregateWith(pathSeparator);
            if (!includeExisting)
                return fullValue;

            var existingValue = Environment.GetEnvironmentVariable("MONO_PATH");
            if (string.IsNullOrEmpty(existingValue))
                return fullValue;

            // Returning the existing value alone avoids a leading separator when the profile
            // contributes no paths.
            if (string.IsNullOrEmpty(fullValue))
                return existingValue;

            return fullValue + pathSeparator + existingValue;
        }

        /// <summary>
        /// Removes every dot, so a name such as "a.b" becomes "ab".
        /// </summary>
        public static string FileNameFriendlyName(this ProfileBase profile)
        {
            return profile.Name.Replace(".", "");
        }

        private static void CacheKnownProfilesIfNeeded()
        {
            // Checking only the runtime dictionary is enough because both dictionaries are
            // assigned together below.
            if (_allRuntimeProfiles != null)
                return;

            IEnumerable<Type> types;
            try
            {
                types = typeof(Profile).GetAssemblyPortable().GetTypesPortable();
            }
            catch (System.Reflection.ReflectionTypeLoadException ex)
            {
                // Types from this exception holds null entries for types that failed to load,
                // which is why the filter below drops nulls.
                types = ex.Types;
            }


            _allRuntimeProfiles = new Dictionary<string, RuntimeProfile>();
            _allCompileTimeProfiles = new Dictionary<string, CompileTimeProfile>();

            foreach (var t in types.Where(t => t != null && t.IsSubclassOfPortable(typeof(ProfileBase))))
            {
                // Abstract bases such as RuntimeProfile cannot be instantiated, so they are
                // skipped.
                if (t.IsAbstractPortable())
                    continue;

                var potentialProfile = (ProfileBase)Activator.CreateInstance(t);
                // Dictionary.Add throws if two profiles share a lower-cased name; a RuntimeProfile
                // also passes the CompileTimeProfile test below and is added there too.
                if (potentialProfile is RuntimeProfile)
                    _allRuntimeProfiles.Add(potentialProfile.Name.ToLower(), (RuntimeProfile)potentialProfile);
                if (potentialProfile is CompileTimeProfile)
                    _allCompileTimeProfiles.Add(potentialProfile.Name.ToLower(), (CompileTimeProfile)potentialProfile);
            }
        }
    }
}
