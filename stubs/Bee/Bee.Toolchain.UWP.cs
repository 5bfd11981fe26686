// Stand-in for the Bee build system's Bee.Toolchain.UWP, not rebuilt: the Universal Windows Platform SDK (an MSVC
// installation with a Windows 10 SDK), its toolchain, and the AppX manifest of a UWP app, written to disk. No
// compiler is run.
using System.IO;
using System.Xml.Linq;
using Bee.Core;
using Bee.Toolchain.VisualStudio;
using Bee.Toolchain.VisualStudio.MsvcVersions;
using NiceIO;

namespace Bee.Toolchain.UWP
{
    public class UWPSdk : VisualStudioSdk
    {
        public UWPSdk(MsvcInstallation msvc, Windows10Sdk windows10Sdk, Architecture architecture) : base(msvc, windows10Sdk, architecture)
        {
        }

        public override Platform Platform => new UniversalWindowsPlatform();
    }

    public class UWPToolchain : VisualStudioToolchain
    {
        public UWPToolchain(UWPSdk sdk) : base(sdk)
        {
        }
    }

    public class UWPAppXManifestSettings
    {
        readonly string _name;

        public UWPAppXManifestSettings(string name) => _name = name;

        public string Publisher { get; set; }

        public string ExecutableName { get; set; }

        public Architecture ProcessorArchitecture { get; set; }

        public SubSystemType Subsystem { get; set; }

        public string Logo { get; set; }

        // writes AppxManifest.xml into the directory and gives its path
        public NPath Generate(NPath directory)
        {
            XNamespace foundation = "http://schemas.microsoft.com/appx/manifest/foundation/windows10";
            XNamespace uap = "http://schemas.microsoft.com/appx/manifest/uap/windows10";
            XNamespace desktop4 = "http://schemas.microsoft.com/appx/manifest/desktop/windows10/4";
            var manifest = new XElement(foundation + "Package",
                new XAttribute(XNamespace.Xmlns + "uap", uap),
                new XAttribute(XNamespace.Xmlns + "desktop4", desktop4),
                new XElement(foundation + "Identity",
                    new XAttribute("Name", _name),
                    new XAttribute("Publisher", Publisher),
                    new XAttribute("Version", "1.0.0.0"),
                    new XAttribute("ProcessorArchitecture", ProcessorArchitecture.Name)),
                new XElement(foundation + "Properties",
                    new XElement(foundation + "DisplayName", _name),
                    new XElement(foundation + "PublisherDisplayName", Publisher),
                    new XElement(foundation + "Logo", Logo)),
                new XElement(foundation + "Dependencies",
                    new XElement(foundation + "TargetDeviceFamily", new XAttribute("Name", "Windows.Universal"), new XAttribute("MinVersion", "10.0.0.0"), new XAttribute("MaxVersionTested", "10.0.0.0"))),
                new XElement(foundation + "Applications",
                    new XElement(foundation + "Application",
                        new XAttribute("Id", "App"),
                        new XAttribute("Executable", ExecutableName),
                        new XAttribute("EntryPoint", "Windows.FullTrustApplication"),
                        new XAttribute(desktop4 + "Subsystem", Subsystem == SubSystemType.Windows ? "windows" : "console"),
                        new XElement(uap + "VisualElements",
                            new XAttribute("DisplayName", _name),
                            new XAttribute("Description", _name),
                            new XAttribute("Square150x150Logo", Logo),
                            new XAttribute("Square44x44Logo", Logo),
                            new XAttribute("BackgroundColor", "transparent")))));
            var path = directory.Combine("AppxManifest.xml");
            Directory.CreateDirectory(directory.MakeAbsolute());
            new XDocument(manifest).Save(path.MakeAbsolute().ToString());
            return path;
        }
    }
}
