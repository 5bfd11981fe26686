// Stand-in for the Bee build system's Bee.Toolchain.MacOS, not rebuilt: the macOS SDK (an Xcode installation with a
// MacOSX platform SDK, for x64 and arm64) and its toolchain. No compiler is run.
using Bee.Core;
using Bee.NativeProgramSupport;
using Bee.Toolchain.Xcode;

namespace Bee.Toolchain.MacOS
{
    public class MacSdk : XcodeSdk
    {
        public MacSdk(XcodeInstallation xcodeInstallation, XcodePlatformSdk platformSdk, Architecture architecture) : base(xcodeInstallation, platformSdk, architecture)
        {
        }

        public static XcodeSdkLocator<MacSdk> LocatorFor(Architecture architecture) => new XcodeSdkLocator<MacSdk>(() => new MacSdk(null, null, architecture));

        public override Platform Platform => new MacOSXPlatform();

        internal override Architecture[] SupportedArchitectures => new[] { Architecture.x64, Architecture.Arm64 };

        internal override string TargetOS => "macos";
    }

    public class MacToolchain : XcodeToolchain
    {
        public MacToolchain(MacSdk sdk, string minOSVersion = null, StdLib stdlib = StdLib.NotSpecified) : base(sdk, minOSVersion, stdlib)
        {
        }
    }
}
