/*
 * Abstract base for runtime profiles: by default they have both a profile and a facades path and
 * add no C++ defines, and each must state whether it is AOT-friendly.
 */
using System.Collections.Generic;

namespace Unity.IL2CPP.Common.Profiles
{
    public abstract class RuntimeProfile : CompileTimeProfile
    {
        public override bool HasProfilePath { get { return true; } }
        public override bool HasFacadesPath { get { return true; } }
        public abstract bool IsAotFriendly { get; }
        public virtual IEnumerable<string> AdditionalCppDefines
        {
            get { yield break; }
        }
    }
}
