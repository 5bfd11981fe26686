// Stand-in for the Bee build system's Bee.Toolchain.Xcode, not rebuilt: Xcode installations and their platform
// SDKs, found on disk (an installation by its Contents/version.plist, a platform SDK by its SDKSettings.json); the SDK
// and toolchain that the Apple platforms share, which name clang++ and libtool and write the target triple into their
// command lines; system frameworks; the app bundle with the Info.plist written from its manifest settings. No Apple
// tool is run, so the stand-in declares Apple builds on any host.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Bee.Core;
using Bee.NativeProgramSupport;
using Bee.NativeProgramSupport.Building;
using Bee.Toolchain.IOS;
using Bee.Toolchain.LLVM;
using Bee.Toolchain.TvOS;
using Bee.Toolchain.VisionOS;
using NiceIO;

namespace Bee.Toolchain.Xcode
{
    public record XcodeInstallation
    {
        public XcodeInstallation(NPath path, Version version, bool isDownloadable = false)
        {
            Path = path;
            Version = version;
        }

        public static XcodeInstallationLocator Locator { get; } = new XcodeInstallationLocator();

        public NPath Path { get; }

        public Version Version { get; }
    }

    public class XcodeInstallationLocator
    {
        // the installations in /Applications named Xcode*.app
        public IEnumerable<XcodeInstallation> SystemInstalledSdks =>
            Directory.Exists("/Applications")
                ? Directory.GetDirectories("/Applications", "Xcode*.app").Select(d => InstallationAt(d)).Where(x => x != null).ToArray()
                : Array.Empty<XcodeInstallation>();

        // the installation that xcode-select names; DEVELOPER_DIR (its Contents/Developer folder or the Xcode*.app)
        // overrides xcode-select's choice, and the stand-in reads only that
        public XcodeInstallation UserDefault
        {
            get
            {
                var developerDirVariable = Environment.GetEnvironmentVariable("DEVELOPER_DIR");
                if (developerDirVariable == null)
                    return null;
                NPath developerDir = Path.GetFullPath(developerDirVariable);
                return InstallationAt(developerDir.ToString().EndsWith("Contents/Developer") ? developerDir.Parent.Parent : developerDir);
            }
        }

        public static XcodeInstallation SystemInstallationFromPath(NPath path) =>
            InstallationAt(path) ?? throw new DirectoryNotFoundException($"No Xcode installation at {path}: {path}/Contents/version.plist not found");

        static XcodeInstallation InstallationAt(NPath path)
        {
            var versionPlist = path.Combine("Contents/version.plist");
            if (!versionPlist.FileExists())
                return null;
            var version = Regex.Match(versionPlist.ReadAllText(), @"<key>CFBundleShortVersionString</key>\s*<string>([^<]+)</string>").Groups[1].Value;
            return new XcodeInstallation(path, Version.Parse(version));
        }
    }

    public record XcodePlatformSdk
    {
        // iPhoneOS comes first: it is the identifier's default
        public enum Identifier
        {
            iPhoneOS,
            iPhoneSimulator,
            MacOSX,
            AppleTV,
            AppleTVSimulator,
            VisionOSDevice,
            VisionOSSimulator
        }

        public XcodePlatformSdk(NPath path, Identifier platformIdentifier, Version version, bool isDownloadable = false)
        {
            Path = path;
            PlatformIdentifier = platformIdentifier;
            Version = version;
        }

        public NPath Path { get; }

        public Identifier PlatformIdentifier { get; }

        public Version Version { get; }

        internal bool IsSimulator => PlatformIdentifier is Identifier.iPhoneSimulator or Identifier.AppleTVSimulator or Identifier.VisionOSSimulator;

        public static XcodePlatformSdkLocator LocatorFor(Identifier identifier) => new XcodePlatformSdkLocator(identifier);

        public static Platform PlatformFor(Identifier identifier) => identifier switch
        {
            Identifier.MacOSX => new MacOSXPlatform(),
            Identifier.iPhoneOS or Identifier.iPhoneSimulator => new IosPlatform(),
            Identifier.AppleTV or Identifier.AppleTVSimulator => new TvosPlatform(),
            _ => new VisionOSPlatform()
        };

        // the name of the platform's folder in Xcode, which also starts the names of its SDKs
        internal static string PlatformFolderNameFor(Identifier identifier) => identifier switch
        {
            Identifier.AppleTV => "AppleTVOS",
            Identifier.VisionOSDevice => "XROS",
            Identifier.VisionOSSimulator => "XRSimulator",
            _ => identifier.ToString()
        };
    }

    public class XcodePlatformSdkLocator
    {
        readonly XcodePlatformSdk.Identifier _identifier;

        internal XcodePlatformSdkLocator(XcodePlatformSdk.Identifier identifier) => _identifier = identifier;

        // the platform's SDKs in the installation, newest first
        public IEnumerable<XcodePlatformSdk> ScanForSystemInstalledSdks(XcodeInstallation xcode)
        {
            var sdks = xcode.Path.Combine($"Contents/Developer/Platforms/{XcodePlatformSdk.PlatformFolderNameFor(_identifier)}.platform/Developer/SDKs");
            if (!sdks.DirectoryExists())
                return Array.Empty<XcodePlatformSdk>();
            return Directory.GetDirectories(sdks.MakeAbsolute(), "*.sdk")
                .Select(d => SdkAt(sdks.Combine(System.IO.Path.GetFileName(d))))
                .Where(s => s != null)
                .OrderByDescending(s => s.Version)
                .ToArray();
        }

        public IEnumerable<XcodePlatformSdk> SystemInstalledSdks => XcodeInstallation.Locator.SystemInstalledSdks.SelectMany(ScanForSystemInstalledSdks).ToArray();

        public XcodePlatformSdk UserDefault => XcodeInstallation.Locator.UserDefault is { } xcode ? ScanForSystemInstalledSdks(xcode).FirstOrDefault() : null;

        public XcodePlatformSdk SystemInstallationFromPath(NPath path) =>
            SdkAt(path) ?? throw new DirectoryNotFoundException($"No {_identifier} SDK at {path}: {path}/SDKSettings.json not found");

        XcodePlatformSdk SdkAt(NPath path)
        {
            var sdkSettings = path.Combine("SDKSettings.json");
            if (!sdkSettings.FileExists())
                return null;
            using var json = JsonDocument.Parse(sdkSettings.ReadAllText());
            return new XcodePlatformSdk(path, _identifier, Version.Parse(json.RootElement.GetProperty("Version").GetString()));
        }
    }

    // an SDK of one of the Apple platforms: the Xcode installation's default toolchain with a platform SDK as sysroot
    public abstract class XcodeSdk : Sdk
    {
        protected XcodeSdk(XcodeInstallation xcodeInstallation, XcodePlatformSdk platformSdk, Architecture architecture) : base(architecture)
        {
            XcodeInstallation = xcodeInstallation;
            PlatformSdk = platformSdk;
            if (!SupportedArchitectures.Contains(architecture))
                throw new ArgumentException($"The {Platform.Name} SDK does not build for {architecture}");
        }

        internal abstract Architecture[] SupportedArchitectures { get; }

        // the OS of clang's target triple
        internal abstract string TargetOS { get; }

        public XcodeInstallation XcodeInstallation { get; }

        public XcodePlatformSdk PlatformSdk { get; }

        public override Version Version => PlatformSdk.Version;

        public virtual bool SupportedOnHostPlatform => true;

        public override NPath Path => XcodeInstallation.Path;

        public override NPath BinPath => Path.Combine("Contents/Developer/Toolchains/XcodeDefault.xctoolchain/usr/bin");

        public override NPath SysRoot => PlatformSdk.Path;

        public override bool TargetsSimulator => PlatformSdk.IsSimulator;

        public override NPath CppCompilerPath => BinPath.Combine("clang++");

        public override NPath StaticLinkerPath => BinPath.Combine("libtool");

        public override NPath DynamicLinkerPath => CppCompilerPath;
    }

    public class XcodeSdkLocator<TSdk> where TSdk : XcodeSdk
    {
        readonly Func<TSdk> _dummy;

        internal XcodeSdkLocator(Func<TSdk> dummy) => _dummy = dummy;

        // an SDK of the kind without an installation, to ask what holds for all of them
        public TSdk Dummy => _dummy();
    }

    public enum StdLib
    {
        NotSpecified,
        libcxx
    }

    public abstract class XcodeToolchain : ToolChain
    {
        readonly string _minOSVersion;
        readonly StdLib _stdlib;

        protected XcodeToolchain(XcodeSdk sdk, string minOSVersion, StdLib stdlib) : base(sdk)
        {
            _minOSVersion = minOSVersion;
            _stdlib = stdlib;
            ExecutableFormat = new ExecutableFormat(this, "");
            DynamicLibraryFormat = new DynamicLibraryFormat(this, "dylib");
            StaticLibraryFormat = new StaticLibraryFormat(this, "a");
        }

        public override NativeProgramFormat ExecutableFormat { get; }

        public override NativeProgramFormat DynamicLibraryFormat { get; }

        public override NativeProgramFormat StaticLibraryFormat { get; }

        public virtual CachingMode CachingMode => CachingMode.Default;

        public override CLikeCompilerSettings CppCompilerSettings => new XcodeClangCompilerSettings { ToolChain = this };

        public override DynamicLinker DynamicLinker => new XcodeDynamicLinker { ToolChain = this };

        public override StaticLinker StaticLinker => new LibtoolStaticLinker { ToolChain = this };

        // the target triple, with the lowest OS version to run on, and the C++ standard library
        internal IEnumerable<string> TargetFlags
        {
            get
            {
                var sdk = (XcodeSdk)Sdk;
                yield return "-target";
                yield return $"{(Architecture.IsX64 ? "x86_64" : Architecture.Name)}-apple-{sdk.TargetOS}{_minOSVersion}{(sdk.TargetsSimulator ? "-simulator" : "")}";
                if (_stdlib == StdLib.libcxx)
                    yield return "-stdlib=libc++";
            }
        }
    }

    record XcodeClangCompilerSettings : ClangCompilerSettings
    {
        internal override IEnumerable<string> CommandLineFor(NPath source, NPath objectFile) =>
            ((XcodeToolchain)ToolChain).TargetFlags.Concat(base.CommandLineFor(source, objectFile));
    }

    record XcodeDynamicLinker : DynamicLinker
    {
        internal override IEnumerable<string> CommandLineFor(NativeProgramFormat format, NPath output, NPath[] objectFiles, PrecompiledLibrary[] libraries)
        {
            foreach (var flag in ((XcodeToolchain)ToolChain).TargetFlags)
                yield return flag;
            if (format is DynamicLibraryFormat)
                yield return "-dynamiclib";
            yield return "-o";
            yield return output.InQuotes();
            foreach (var objectFile in objectFiles)
                yield return objectFile.InQuotes();
            foreach (var library in libraries)
                yield return library switch
                {
                    SystemFramework => $"-framework {library.Name}",
                    SystemLibrary => $"-l{library.Name}",
                    _ => library.Path.InQuotes()
                };
            yield return $"--sysroot={ToolChain.Sdk.SysRoot.InQuotes()}";
            foreach (var flag in CustomFlags)
                yield return flag;
        }
    }

    record LibtoolStaticLinker : StaticLinker
    {
        internal override IEnumerable<string> CommandLineFor(NativeProgramFormat format, NPath output, NPath[] objectFiles, PrecompiledLibrary[] libraries) =>
            CustomFlags.Prepend("-static").Append("-o").Append(output.InQuotes()).Concat(objectFiles.Select(o => o.InQuotes()));
    }

    // a framework of the system, linked by name
    public record SystemFramework : SystemLibrary
    {
        public SystemFramework(string name) : base(name)
        {
        }
    }

    // the settings of an app bundle's Info.plist
    public record AppleDeviceAppPListManifestSettings : AppPackageManifestSettings
    {
        public string BundleIdentifier { get; init; }
    }

    // an app bundle: a folder Name.app holding the executable, the files beside it and an Info.plist written from the
    // package's manifest settings
    class AppleDeviceAppBundleFormat : AppPackageFormat
    {
        internal override NPath DirectoryFor(NPath directory, string name) => directory.Combine($"{name}.app");

        internal override IEnumerable<NPath> SetupManifestFiles(NPath packageDirectory, AppPackage appPackage, BuiltNativeProgram entryPoint, AppPackageConfiguration config)
        {
            var settings = (AppleDeviceAppPListManifestSettings)appPackage.ManifestSettings.For(new AppleDeviceAppPListManifestSettings(), ((NativeAppPackageConfiguration)config).NativeProgramConfiguration);
            var entries = new[] { ("CFBundleExecutable", entryPoint.Path.FileName), ("CFBundleIdentifier", settings.BundleIdentifier) }
                .Where(e => e.Item2 != null)
                .SelectMany(e => new[] { $"    <key>{e.Item1}</key>", $"    <string>{e.Item2}</string>" });
            var infoPlist = packageDirectory.Combine("Info.plist");
            Backend.Current.AddWriteTextAction(infoPlist, string.Join("\n", entries
                .Prepend("<dict>")
                .Prepend("<plist version=\"1.0\">")
                .Prepend("<?xml version=\"1.0\" encoding=\"UTF-8\"?>")
                .Append("</dict>")
                .Append("</plist>")) + "\n");
            return new[] { infoPlist };
        }
    }
}
