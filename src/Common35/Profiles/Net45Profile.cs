/*
 * Runtime profile rooted at the "4.5" folder of its MonoInstall's profile directory; not AOT
 * friendly. It adds "NET_4_0" to the C++ defines and "NET45" to the managed defines.
 */
using NiceIO;
using System.Collections.Generic;
using Unity.IL2CPP.Common;

namespace Unity.IL2CPP.Common.Profiles
{
    public class Net45Profile : RuntimeProfile
    {
        public override string Name { get { return "Net45"; } }

        /// <summary>
        /// MonoInstall is inherited here, whereas the legacy profiles pin TwoSix.
        /// </summary>
        public override NPath ProfilePath { get { return MonoInstall.RootProfileDirectory.Combine("4.5"); } }

        public override bool IsAotFriendly { get { return false; } }

        public override IEnumerable<string> AdditionalCppDefines
        {
            get { yield return "NET_4_0"; }
        }

        public override IEnumerable<string> AdditionalManagedDefines
        {
            get
            {
                yield return "NET45";
            }
        }
    }
}
