/*
 * Chooses the C++ toolchain for tvOS builds. When both a toolchain path and a sysroot are given,
 * they are wrapped in a custom SDK with no host or Xcode checks. Otherwise the host is checked
 * first, then a compatible Xcode installation and platform SDK are found through the inherited
 * lookup.
 */
using System;
using Unity.IL2CPP.Api;
using Bee.NativeProgramSupport;
using NiceIO;
using Bee.Core;
using Bee.Toolchain.TvOS;
using Bee.Toolchain.Xcode;

namespace Unity.IL2CPP.Bee.BuildLogic.iOS
{
    public class AppleTVBuildLogic : iOSBuildLogic
    {
        public override Platform Platform => new TvosPlatform();

        public AppleTVBuildLogic(EnvironmentData data) : base(data)
        {
        }

        public override ToolChain UserAvailableToolchainFor(Architecture architecture, NPath toolChainPath, NPath sysRootPath, bool targetIsSimulator = false)
        {
            var xcodeMinVersion = new Version(9, 4);
            var platformSdkMinVersion = new Version(10, 12);

            // Both paths must be non-null; if only one is supplied, it is ignored and the normal
            // Xcode search runs.
            if (toolChainPath != null && sysRootPath != null)
                return new AppleTvToolchain(new AppleTVSdkWithCustomToolchainPath(architecture, toolChainPath, sysRootPath), platformSdkMinVersion.ToString(2), StdLib.libcxx);

            // Unsupported hosts fail here, before any Xcode search is attempted.
            if (!AppleTvSdk.LocatorArm64.Dummy.SupportedOnHostPlatform)
                throw new ToolchainNotFoundException("C++ code builder is unable to build C++ code. tvOS builds are not supported on this platform.");

            // Only x64 maps to the simulator SDK; every other architecture targets the device SDK.
            var platformIdentifier = architecture == Architecture.x64
                ? XcodePlatformSdk.Identifier.AppleTVSimulator
                : XcodePlatformSdk.Identifier.AppleTV;

            XcodePlatformSdk platformSdk;
            XcodeInstallation installation;
            GetCompatibleXcodeInstallation(architecture, xcodeMinVersion, platformSdkMinVersion, platformIdentifier, out platformSdk, out installation);
            // ToString(2) turns the 10.12 minimum into the string "10.12".
            return new AppleTvToolchain(new AppleTvSdk(installation, platformSdk, architecture), platformSdkMinVersion.ToString(2), StdLib.libcxx);
        }
    }
}
