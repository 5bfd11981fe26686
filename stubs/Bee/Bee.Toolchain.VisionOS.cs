// Stand-in for the Bee build system's Bee.Toolchain.VisionOS, not rebuilt: the visionOS platform, its SDK (an Xcode
// installation with an XROS or XRSimulator platform SDK) and its toolchain, whose app packages are app bundles. No
// compiler is run.
using Bee.Core;
using Bee.NativeProgramSupport;
using Bee.Toolchain.Xcode;

namespace Bee.Toolchain.VisionOS
{
    public record VisionOSPlatform : Platform
    {
        public override string Name => "VisionOS";
    }

    public class VisionOSSdk : XcodeSdk
    {
        public VisionOSSdk(XcodeInstallation xcodeInstallation, XcodePlatformSdk platformSdk, Architecture architecture) : base(xcodeInstallation, platformSdk, architecture)
        {
        }

        public static XcodeSdkLocator<VisionOSSdk> LocatorArm64 { get; } = new XcodeSdkLocator<VisionOSSdk>(() => new VisionOSSdk(null, null, Architecture.Arm64));

        public override Platform Platform => new VisionOSPlatform();

        internal override Architecture[] SupportedArchitectures => new[] { Architecture.Arm64, Architecture.x64 };

        internal override string TargetOS => "xros";
    }

    public class VisionOSToolchain : XcodeToolchain
    {
        public VisionOSToolchain(VisionOSSdk sdk, string minOSVersion) : base(sdk, minOSVersion, StdLib.NotSpecified)
        {
        }

        public override AppPackageFormat AppPackageFormat => new AppleDeviceAppBundleFormat();
    }
}
