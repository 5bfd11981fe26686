/*
 * A runtime profile rooted at the "unityjit" folder of the MonoInstall root profile directory,
 * adding UNITY_JIT alongside NET45 and NET_4_0 defines.
 */
using System.Collections.Generic;
using NiceIO;

namespace Unity.IL2CPP.Common.Profiles
{
    public class UnityJitProfile : RuntimeProfile
    {
        public override string Name { get { return "UnityJit"; } }
        public override NPath ProfilePath { get { return MonoInstall.RootProfileDirectory.Combine("unityjit"); } }

        public override IEnumerable<string> AdditionalManagedDefines
        {
            get
            {
                yield return "NET45";
                yield return "UNITY_JIT";
            }
        }
        /// <summary>
        /// Unlike UnityAot, this profile is not AOT-friendly, and it keeps the base Mono.Posix.dll
        /// dependency.
        /// </summary>
        public override bool IsAotFriendly { get { return false; } }

        public override IEnumerable<string> AdditionalCppDefines
        {
            get
            {
                yield return "NET_4_0";
                yield return "UNITY_JIT";
            }
        }
    }
}
