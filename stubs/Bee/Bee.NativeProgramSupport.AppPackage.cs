// Stand-in for the Bee build system's app packages (Bee.NativeProgramSupport), not rebuilt: setting a package up
// calls its native entry point and records a copy of each of its files into the package folder.
using System.Collections.Generic;
using System.Linq;
using Bee.Core;
using NiceIO;

namespace Bee.NativeProgramSupport
{
    public class AppPackageConfiguration
    {
        public AppPackageConfiguration(AppPackageFormat format) => Format = format;

        public AppPackageFormat Format { get; }
    }

    public abstract class AppPackageFormat
    {
        internal virtual NPath DirectoryFor(NPath directory, string name) => directory.Combine(name);

        // the files the format itself writes into the package folder, e.g. a manifest
        internal virtual IEnumerable<NPath> SetupManifestFiles(NPath packageDirectory, AppPackage appPackage, BuiltNativeProgram entryPoint, AppPackageConfiguration config) => Enumerable.Empty<NPath>();
    }

    // the settings of a package's manifest; each package format has its own kind
    public abstract record AppPackageManifestSettings;

    // a folder holding the executable and the files beside it
    public class FolderWithExecutableAppPackageFormat : AppPackageFormat
    {
    }

    public class BuiltAppPackage
    {
        internal BuiltAppPackage(NPath[] files) => Files = files;

        public NPath[] Files { get; }
    }

    public class AppPackage
    {
        public ValueWithConditions<string, AppPackageConfiguration> Name { get; } = new ValueWithConditions<string, AppPackageConfiguration>();

        public ValueWithConditions<BuiltNativeProgram, AppPackageConfiguration> NativeEntryPoint { get; } = new ValueWithConditions<BuiltNativeProgram, AppPackageConfiguration>();

        public CollectionWithConditions<IDeployable, AppPackageConfiguration> DataFiles { get; } = new CollectionWithConditions<IDeployable, AppPackageConfiguration>();

        public CollectionWithConditions<IDeployable, AppPackageConfiguration> RawFiles { get; } = new CollectionWithConditions<IDeployable, AppPackageConfiguration>();
        public SettingsCustomizations<AppPackageManifestSettings> ManifestSettings { get; } = new SettingsCustomizations<AppPackageManifestSettings>();

        public BuiltAppPackage Setup(NPath directory, AppPackageConfiguration config)
        {
            var packageDirectory = config.Format.DirectoryFor(directory, Name.For(config));
            var entryPoint = NativeEntryPoint.For(config);
            var files = entryPoint.FilesToDeploy
                .Concat(DataFiles.For(config).Concat(RawFiles.For(config)).SelectMany(d => d.FilesToDeploy))
                .GroupBy(f => f.Destination)
                .Select(g => CopyTool.Instance().Setup(packageDirectory.Combine(g.Key), g.First().File));
            return new BuiltAppPackage(files.Concat(config.Format.SetupManifestFiles(packageDirectory, this, entryPoint, config)).ToArray());
        }
    }
}
