/*
 * Maps a target platform and architecture to a toolchain whose compilers and SDKs sit in fixed
 * folders under a caller-supplied dependencies directory. One static method switches on the
 * platform's runtime type. It builds the matching SDK object with hard-coded versions and paths,
 * then wraps that SDK in a toolchain. Mac and Linux accept only x64, and a platform without a case
 * throws ArgumentException.
 */
using System;
using Bee.Core;
using Bee.NativeProgramSupport;
using Bee.Toolchain.Android;
using Bee.Toolchain.Linux;
using Bee.Toolchain.MacOS;
using Bee.Toolchain.VisualStudio;
using Bee.Toolchain.VisualStudio.MsvcVersions;
using Bee.Toolchain.Windows;
using Bee.Toolchain.Xcode;
using NiceIO;
using Bee.Tools;

namespace Unity.IL2CPP.Bee.PinnedToolChains
{
    public static class PinnedToolChainDatabase
    {
        public static ToolChain For(Platform platform, Architecture architecture, NPath il2cpp_deps)
        {
            // ReSharper disable once ConvertSwitchStatementToSwitchExpression   MsvcInstallation, WindowsSdk and so on are not String or Primitive types and so they are not Constant Patterns
            switch (platform)
            {
                case WindowsPlatform _:
                    // The architecture goes straight into WindowsSdk, so Windows accepts any
                    // architecture, unlike the Mac and Linux branches.
                    var windowsPinned = MsvcInstallation.From(new Version(16, 0), new Version(14, 28, 29333), $"{il2cpp_deps}/vs2019-toolchain");
                    var windowssdk = new Windows10Sdk(new Version(10, 0, 19041), $"{il2cpp_deps}/win10sdk");
                    return new WindowsToolchain(new WindowsSdk(windowsPinned, windowssdk, architecture));
                case MacOSXPlatform _:
                {
                    if (!(architecture is x64Architecture))
                        throw new ArgumentException($"Unsupported mac architecture: {architecture}");
                    // Xcode is taken from the ios-tvos toolchain folder, while the macOS SDK comes
                    // from a separate mac toolchain folder; both paths sit under il2cpp_deps.
                    var macSdk = new MacSdk(XcodeInstallationLocator.SystemInstallationFromPath($"{il2cpp_deps}/ios-tvos-toolchain/Xcode.app"),
                        XcodePlatformSdk.LocatorFor(XcodePlatformSdk.Identifier.MacOSX).SystemInstallationFromPath($"{il2cpp_deps}/mac-toolchain-10_12/MacOSX10.12.sdk"), architecture);
                    return new MacToolchain(macSdk, "10.12");
                }
                case AndroidPlatform _:
                    // Only the NDK folder name varies, and HostPlatform.Pick chooses it from three
                    // host-named folders; no architecture check is made here.
                    return new AndroidNdkToolchain(new AndroidNdkR21D(architecture,
                        $"{il2cpp_deps}/{HostPlatform.Pick("android-ndk-linux", "android-ndk-mac", "android-ndk-win")}",AndroidNdkR21D.k_Version));
                case LinuxPlatform _:
                {
                    if (!(architecture is x64Architecture))
                        throw new ArgumentException($"Unsupported linux architecture: {architecture}");
                    NPath clangInstallationRoot = $"{il2cpp_deps}/toolchain-llvm-centos";
                    NPath sysrootPath = $"{il2cpp_deps}/sysroot-gcc-glibc-x64";

                        // The sysroot's usr folder and clang's bin folder are derived from the two
                        // roots above, so each root path needs changing in one place only.
                        return new LinuxClangToolchain(new LinuxClangStevedoreSdk(architecture, clangInstallationRoot,
                        clangVersion: new Version("7.7.1908"), sdkVersion: new Version("9.0.1"), fullTripleName: "x86_64-glibc2.17-linux-gnu", "",
                        sysrootPath.Combine("usr"), clangInstallationRoot.Combine("bin"), sysrootPath, useLibCxx: true));
                }
                default:
                    throw new ArgumentException($"There is no pinned toolchain for {platform}");
            }
        }

    }
}
