/*
 * Legacy profile rooted at the "2.0" folder of the TwoSix Mono install's profile directory; not
 * AOT friendly.
 */
using NiceIO;
using System.Collections.Generic;
using Unity.IL2CPP.Common;

namespace Unity.IL2CPP.Common.Profiles
{
    public class Net20Profile : LegacyMonoProfile
    {
        public override string Name { get { return "Net20"; } }

        public override MonoInstallationBase MonoInstall { get { return Unity.IL2CPP.Common.MonoInstall.TwoSix; } }

        public override NPath ProfilePath { get { return MonoInstall.RootProfileDirectory.Combine("2.0"); } }

        public override bool IsAotFriendly { get { return false; } }

        /// <summary>
        /// Same single define that LegacyMonoProfile yields, in contrast to LegacyUnityProfile's
        /// "UNITY".
        /// </summary>
        public override IEnumerable<string> AdditionalManagedDefines
        {
            get
            {
                yield return "NET20";
            }
        }
    }
}
