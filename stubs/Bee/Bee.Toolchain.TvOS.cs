// Stand-in for the Bee build system's Bee.Toolchain.TvOS, not rebuilt: the tvOS platform, its SDK (an Xcode
// installation with an AppleTVOS or AppleTVSimulator platform SDK) and its toolchain, whose app packages are app
// bundles. No compiler is run.
using Bee.Core;
using Bee.NativeProgramSupport;
using Bee.Toolchain.Xcode;

namespace Bee.Toolchain.TvOS
{
    public record TvosPlatform : Platform
    {
        public override string Name => "tvOS";
    }

    public class AppleTvSdk : XcodeSdk
    {
        public AppleTvSdk(XcodeInstallation xcodeInstallation, XcodePlatformSdk platformSdk, Architecture architecture) : base(xcodeInstallation, platformSdk, architecture)
        {
        }

        public static XcodeSdkLocator<AppleTvSdk> LocatorArm64 { get; } = new XcodeSdkLocator<AppleTvSdk>(() => new AppleTvSdk(null, null, Architecture.Arm64));

        public override Platform Platform => new TvosPlatform();

        internal override Architecture[] SupportedArchitectures => new[] { Architecture.Arm64, Architecture.x64 };

        internal override string TargetOS => "tvos";
    }

    public class AppleTvToolchain : XcodeToolchain
    {
        public AppleTvToolchain(AppleTvSdk sdk, string minOSVersion, StdLib stdlib) : base(sdk, minOSVersion, stdlib)
        {
        }

        public override AppPackageFormat AppPackageFormat => new AppleDeviceAppBundleFormat();
    }
}
