/*
 * Netstandard 1.5 profile; NetStandardProfile turns this into the name "netstandard1.5".
 */
using NiceIO;
using System;

namespace Unity.IL2CPP.Common.Profiles
{
    public class NetStandard15Profile : NetStandard1xProfile
    {
        public override Version Version { get { return new Version(1, 5); } }
    }
}
