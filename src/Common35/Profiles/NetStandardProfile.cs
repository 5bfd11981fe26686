/*
 * Base for netstandard profiles, which draw every reference from the reference-assemblies
 * directory that NetStandardInstall gives for Version instead of from a Mono profile folder.
 * Minimum, default and all references are the same list. The profile counts as Available only when
 * that directory exists.
 */
using NiceIO;
using System;
using System.Collections.Generic;

namespace Unity.IL2CPP.Common.Profiles
{
    public abstract class NetStandardProfile : CompileTimeProfile
    {
        public abstract Version Version { get; }

        public override bool HasProfilePath { get { return false; } }

        public override bool HasFacadesPath { get { return false; } }

        /// <summary>
        /// Throws when read; HasProfilePath is false here, and the reference lists are overridden
        /// so none of them touches it.
        /// </summary>
        public override NPath ProfilePath { get { throw new NotSupportedException(); } }

        public override IEnumerable<string> AdditionalManagedDefines { get { yield break; } }

        public override string Name { get { return "netstandard" + VersionMajorMinorOnly; } }

        public override bool Available { get { return NetStandardInstall.ReferenceAssembliesDirectoryFor(Version).Exists(); } }

        public override IEnumerable<NPath> MinimumReferences { get { return DefaultReferences; } }

        public override IEnumerable<NPath> DefaultReferences { get { return NetStandardInstall.ReferenceAssembliesDirectoryFor(Version).Files("*.dll"); } }

        public override IEnumerable<NPath> AllReferences { get { return DefaultReferences; } }

        /// <summary>
        /// Drops build and revision: Version(1, 3) gives "1.3" and Version(2, 0, 0) gives "2.0", so
        /// Name is "netstandard2.0".
        /// </summary>
        public string VersionMajorMinorOnly { get { return string.Format("{0}.{1}", Version.Major, Version.Minor); } }
    }
}
