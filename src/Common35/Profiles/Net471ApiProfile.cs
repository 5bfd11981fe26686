/*
 * Compile-time API profile rooted at "4.7.1-api" under the MonoInstall profile directory. It
 * reports both a profile path and a facades path and adds the "NET45" managed define. Its
 * reference lists and compiler arguments are CompileTimeProfile's defaults.
 */
using NiceIO;
using System.Collections.Generic;
using Unity.IL2CPP.Common;

namespace Unity.IL2CPP.Common.Profiles
{
    public class Net471ApiProfile : CompileTimeProfile
    {
        public override string Name { get { return "Net471Api"; } }

        public override NPath ProfilePath { get { return MonoInstall.RootProfileDirectory.Combine("4.7.1-api"); } }

        public override bool HasProfilePath { get { return true; } }

        public override bool HasFacadesPath { get { return true; } }

        public override IEnumerable<string> AdditionalManagedDefines
        {
            get
            {
                yield return "NET45";
            }
        }
    }
}
