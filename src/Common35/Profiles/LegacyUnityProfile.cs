/*
 * Legacy profile rooted at the "unity" folder of the TwoSix Mono install's profile directory, and
 * marked AOT friendly.
 */
using Unity.IL2CPP.Common;
using System.Collections.Generic;
using NiceIO;

namespace Unity.IL2CPP.Common.Profiles
{
    public class LegacyUnityProfile : LegacyMonoProfile
    {
        public override string Name { get { return "LegacyUnity"; } }

        public override MonoInstallationBase MonoInstall { get { return Unity.IL2CPP.Common.MonoInstall.TwoSix; } }

        public override NPath ProfilePath { get { return MonoInstall.RootProfileDirectory.Combine("unity"); } }

        public override bool IsAotFriendly { get { return true; } }

        /// <summary>
        /// Overrides rather than extends the base list, so "UNITY" is the only managed define and
        /// the inherited "NET20" is dropped.
        /// </summary>
        public override IEnumerable<string> AdditionalManagedDefines
        {
            get
            {
                yield return "UNITY";
            }
        }
    }
}
