// Stand-in for the Bee build system's Bee.Toolchain.VisualStudio.MsvcVersions, not rebuilt: a Visual Studio
// installation with its MSVC tools (<installation>/VC/Tools/MSVC/<tools version>), and the locator that finds
// installations through the environment variables Visual Studio sets: VS<version>0COMNTOOLS
// (<installation>/Common7/Tools) for each one installed, VCINSTALLDIR and VisualStudioVersion for the one a developer
// prompt uses. No compiler is run.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Bee.Core;
using NiceIO;

namespace Bee.Toolchain.VisualStudio.MsvcVersions
{
    public record MsvcInstallation(Version Version, Version ToolsVersion, NPath Path) : IComparable<MsvcInstallation>
    {
        public static MsvcLocator Locator { get; } = new MsvcLocator();

        public static MsvcInstallation From(Version version, Version toolsVersion, NPath path) => new MsvcInstallation(version, toolsVersion, path);

        // the stand-in runs no compiler: it declares MSVC builds on any host
        public bool SupportedOnHostPlatform => true;

        public string HumanDescription => HumanDescriptionFromVersion(Version);

        // holds the C++ tools, when they are installed
        public NPath VisualStudioDirectory => Path.Combine("VC");

        internal NPath ToolsDirectory => VisualStudioDirectory.Combine("Tools", "MSVC", ToolsVersion.ToString(3));

        internal NPath BinPathFor(Architecture architecture) => ToolsDirectory.Combine("bin", "Hostx64", architecture.Name);

        public bool IsArchitectureSupported(Architecture architecture) => BinPathFor(architecture).Combine("cl.exe").FileExists();

        public static string HumanDescriptionFromVersion(Version version) => version.Major switch
        {
            14 => "Visual Studio 2015",
            15 => "Visual Studio 2017",
            16 => "Visual Studio 2019",
            17 => "Visual Studio 2022",
            _ => $"Visual Studio {version}"
        };

        public int CompareTo(MsvcInstallation other) => (Version, ToolsVersion).CompareTo((other.Version, other.ToolsVersion));
    }

    public class MsvcLocator
    {
        // stands for any installation, to ask what holds for all of them
        public MsvcInstallation Dummy { get; } = MsvcInstallation.From(new Version(), new Version(0, 0, 0), null);

        public MsvcInstallation UserDefault
        {
            get
            {
                var vcInstallDir = Environment.GetEnvironmentVariable("VCINSTALLDIR");
                var version = Environment.GetEnvironmentVariable("VisualStudioVersion");
                return string.IsNullOrEmpty(vcInstallDir) || version == null ? null : InstallationAt(new NPath(vcInstallDir).Parent, Version.Parse(version));
            }
        }

        // preview installations live in a folder named Preview
        public IEnumerable<MsvcInstallation> ScanForSystemInstalledSdks(bool includePrereleases = false) =>
            Environment.GetEnvironmentVariables().Keys.Cast<string>()
                .Select(name => Regex.Match(name, @"^VS(\d+)0COMNTOOLS$", RegexOptions.IgnoreCase))
                .Where(m => m.Success)
                .Select(m => InstallationAt(new NPath(Environment.GetEnvironmentVariable(m.Value)).Parent.Parent, new Version(int.Parse(m.Groups[1].Value), 0)))
                .Where(i => i.Path.DirectoryExists() && (includePrereleases || i.Path.FileName != "Preview"))
                .ToArray();

        // with the newest MSVC tools found in the installation
        static MsvcInstallation InstallationAt(NPath path, Version version)
        {
            var tools = path.Combine("VC", "Tools", "MSVC");
            var toolsVersions = tools.DirectoryExists()
                ? Directory.GetDirectories(tools.MakeAbsolute()).Select(d => Version.TryParse(System.IO.Path.GetFileName(d), out var v) ? v : null).Where(v => v != null)
                : Enumerable.Empty<Version>();
            return MsvcInstallation.From(version, toolsVersions.Max() ?? new Version(0, 0, 0), path);
        }
    }
}
