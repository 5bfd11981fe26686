// Stand-in for the Bee build system's Bee.Toolchain.IOS, not rebuilt: the iOS platform, its SDK (an Xcode installation
// with an iPhoneOS or iPhoneSimulator platform SDK) and its toolchain, whose app packages are app bundles. No
// compiler is run.
using Bee.Core;
using Bee.NativeProgramSupport;
using Bee.Toolchain.Xcode;

namespace Bee.Toolchain.IOS
{
    public record IosPlatform : Platform
    {
        public override string Name => "IOS";
    }

    public class IOSSdk : XcodeSdk
    {
        public IOSSdk(XcodeInstallation xcodeInstallation, XcodePlatformSdk platformSdk, Architecture architecture) : base(xcodeInstallation, platformSdk, architecture)
        {
        }

        public static XcodeSdkLocator<IOSSdk> LocatorArm64 { get; } = new XcodeSdkLocator<IOSSdk>(() => new IOSSdk(null, null, Architecture.Arm64));

        public override Platform Platform => new IosPlatform();

        internal override Architecture[] SupportedArchitectures => new[] { Architecture.Arm64, Architecture.Armv7, Architecture.x64 };

        internal override string TargetOS => "ios";
    }

    public class IOSToolchain : XcodeToolchain
    {
        public IOSToolchain(IOSSdk sdk, string minOSVersion) : base(sdk, minOSVersion, StdLib.NotSpecified)
        {
        }

        public override AppPackageFormat AppPackageFormat => new AppleDeviceAppBundleFormat();
    }
}
