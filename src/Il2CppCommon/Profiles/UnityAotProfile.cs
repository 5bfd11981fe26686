/*
 * An AOT-friendly runtime profile rooted at the "unityaot" folder of the MonoInstall root profile
 * directory, adding NET45 and UNITY_AOT managed defines and NET_4_0 and UNITY_AOT C++ defines.
 */
using System.Collections.Generic;
using NiceIO;

namespace Unity.IL2CPP.Common.Profiles
{
    public class UnityAotProfile : RuntimeProfile
    {
        public override string Name { get { return "UnityAot"; } }
        public override NPath ProfilePath { get { return MonoInstall.RootProfileDirectory.Combine("unityaot"); } }

        public override IEnumerable<string> AdditionalManagedDefines
        {
            get
            {
                yield return "NET45";
                yield return "UNITY_AOT";
            }
        }
        public override bool IsAotFriendly { get { return true; } }

        public override IEnumerable<string> AdditionalCppDefines
        {
            get
            {
                yield return "NET_4_0";
                yield return "UNITY_AOT";
            }
        }

        /// <summary>
        /// Yields nothing, replacing the base default that adds Mono.Posix.dll.
        /// </summary>
        public override IEnumerable<NPath> AdditionalSystemCoreDllDependencies
        {
            get { yield break; }
        }
    }
}
