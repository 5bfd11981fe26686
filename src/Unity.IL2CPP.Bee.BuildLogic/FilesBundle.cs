using System.Collections.Generic;
using System.Linq;
using Bee.Core;
using Bee.NativeProgramSupport;
using NiceIO;

namespace Unity.IL2CPP.Bee.BuildLogic
{
    /// <summary>
    /// Files below one directory; deployed they keep their place below it, under DestinationSubDirectory.
    /// </summary>
    public record FilesBundle : IDeployable
    {
        public NPath Location { get; }
        public NPath[] Files { get; }
        public NPath DestinationSubDirectory { get; set; }

        public FilesBundle(NPath location, NPath[] files)
        {
            Location = location;
            Files = files;
        }

        // all files below the directory, or only those at its top with one of the extensions
        public static FilesBundle ReadFromDisk(NPath directory, params string[] extensions)
        {
            return new FilesBundle(directory, extensions.Length == 0 ? directory.Files(recurse: true) : directory.Files(extensions));
        }

        public FilesBundle DeployTo(NPath destination)
        {
            // Each copy keeps its path relative to Location, now below destination, and the
            // result's Location is destination. For example, with Location /a, file /a/x/y.h and
            // destination /out, the copy is /out/x/y.h.
            return new FilesBundle(destination, Files.Select(f => CopyTool.Instance().Setup(destination.Combine(f.RelativeTo(Location)), f)).ToArray());
        }

        /// <summary>
        /// Without a DestinationSubDirectory the destination is the bare relative path. With one,
        /// it is prefixed: for example, sub/x/y.h.
        /// </summary>
        public IEnumerable<(NPath File, NPath Destination)> FilesToDeploy =>
            Files.Select(f => (f, DestinationSubDirectory == null ? f.RelativeTo(Location) : DestinationSubDirectory.Combine(f.RelativeTo(Location))));
    }
}
