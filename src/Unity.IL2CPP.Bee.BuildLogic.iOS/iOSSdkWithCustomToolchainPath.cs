/*
 * Describes an iOS SDK whose toolchain and sysroot come from caller-given paths rather than an
 * Xcode install; the base gets placeholder Xcode objects with empty versions, and every tool path
 * is built from the toolchain directory.
 */
using System;
using Bee.Core;
using Bee.Toolchain.IOS;
using Bee.Toolchain.Xcode;
using Bee.Tools;
using NiceIO;

namespace Unity.IL2CPP.Bee.BuildLogic.iOS
{
    public class iOSSdkWithCustomToolchainPath : IOSSdk
    {
        public iOSSdkWithCustomToolchainPath(Architecture arch, NPath toolchain, NPath sysRoot) : base(new XcodeInstallation(toolchain, new Version(), false), new XcodePlatformSdk(sysRoot, default, new Version(), false), arch) {
            SysRoot = sysRoot;
            Path = toolchain;
        }

        public override NPath Path { get; }
        public override Version Version => PlatformSdk.Version;
        public override Platform Platform => XcodePlatformSdk.PlatformFor(PlatformSdk.PlatformIdentifier);
        /// <summary>
        /// Tools live under usr/bin, so toolchain /tc yields /tc/usr/bin/clang++ plus the host
        /// executable suffix.
        /// </summary>
        public override NPath BinPath => $"{Path}/usr/bin";
        public override bool SupportedOnHostPlatform => true;
        public override NPath SysRoot { get; }
        public override NPath CppCompilerPath => BinPath.Combine("clang++" + HostPlatform.Exe);
        public override NPath StaticLinkerPath => BinPath.Combine("libtool" + HostPlatform.Exe);
        /// <summary>
        /// Dynamic linking reuses the clang++ driver.
        /// </summary>
        public override NPath DynamicLinkerPath => BinPath.Combine("clang++" + HostPlatform.Exe);
    }
}
