/*
 * Sets up IL2CPP's native builds for visionOS on top of the iOS build logic. A toolchain comes
 * from one of three places: a pinned Xcode under the il2cpp dependencies folder, a toolchain and
 * sysroot path given by the caller, or an installed Xcode found by version search. The class also
 * silences one extra compiler warning and builds the baselib platform name from the simulator flag
 * and the architecture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bee.Core;
using Bee.NativeProgramSupport;
using Bee.Toolchain.Xcode;
using Bee.Tools;
using Bee.Toolchain.VisionOS;
using Unity.IL2CPP.Api;
using Unity.IL2CPP.Bee.BuildLogic.iOS;
using Platform = Bee.Core.Platform;
using NiceIO;

namespace Unity.IL2CPP.Bee.BuildLogic.VisionOS
{
    /// <summary>
    /// An SDK rooted at paths the caller supplies instead of a located Xcode. The base constructor
    /// gets empty Version objects, and Version reports the platform SDK's version.
    /// </summary>
    public class VisionOSSdkWithCustomToolchainPath : VisionOSSdk
    {
        public VisionOSSdkWithCustomToolchainPath(global::Bee.Core.Architecture arch, NPath toolchain, NPath sysRoot) :
            base(new XcodeInstallation(toolchain, new Version()), new XcodePlatformSdk(sysRoot, XcodePlatformSdk.Identifier.VisionOSDevice, new Version()), arch)
        {
            // These overrides hold the raw arguments, so Path and SysRoot return exactly what the
            // caller passed.
            SysRoot = sysRoot;
            Path = toolchain;
        }

        public override NPath Path { get; }

        public override Version Version => PlatformSdk.Version;

        public override Platform Platform => XcodePlatformSdk.PlatformFor(PlatformSdk.PlatformIdentifier);

        /// <summary>
        /// For example, toolchain "/opt/xc" gives the bin path "/opt/xc/usr/bin" and the compiler
        /// "/opt/xc/usr/bin/clang++" plus the host's executable suffix. Dynamic linking also goes
        /// through clang++.
        /// </summary>
        public override NPath BinPath => $"{Path}/usr/bin";
        /// <summary>
        /// Reports support on every host, so a custom toolchain path never reaches the host check
        /// in UserAvailableToolchainFor.
        /// </summary>
        public override bool SupportedOnHostPlatform => true;
        public override NPath SysRoot { get; }
        public override NPath CppCompilerPath => BinPath.Combine($"clang++{HostPlatform.Exe}");
        public override NPath StaticLinkerPath => BinPath.Combine($"libtool{HostPlatform.Exe}");
        public override NPath DynamicLinkerPath => BinPath.Combine($"clang++{HostPlatform.Exe}");
    }

    public class VisionOSBuildLogic : iOSBuildLogic
    {
        /// <summary>
        /// True only for the Sanitised and SanitisedNonDevelopment configurations.
        /// </summary>
        public override Func<CompilationRequestConfiguration, bool> IsSanitizerEnabled
        {
            get
            {
                return (settings) =>
                {
                    return settings.CompilationSettings.Configuration == BuildConfiguration.Sanitised ||
                        settings.CompilationSettings.Configuration == BuildConfiguration.SanitisedNonDevelopment;
                };
            }
        }

        /// <summary>
        /// GetCompatibleXcodeInstallation picks an Xcode and platform SDK for the given device or
        /// simulator identifier that meet both minimum versions.
        /// </summary>
        private static VisionOSSdk LookupSdk(XcodePlatformSdk.Identifier identifier,
            global::Bee.Core.Architecture architecture, Version xcodeMinVersion, Version platformSdkMinVersion)
        {
            GetCompatibleXcodeInstallation(architecture, xcodeMinVersion, platformSdkMinVersion, identifier, out var sdk, out var xcode);
            return new VisionOSSdk(xcode, sdk, architecture);
        }

        public override Platform Platform => new VisionOSPlatform();

        public VisionOSBuildLogic(EnvironmentData data) : base(data) { }

        public override ToolChain PinnedToolchainFor(global::Bee.Core.Architecture architecture, NPath il2cpp_deps)
        {
            // The pinned toolchain sits at a fixed place under il2cpp_deps, and its SDK directory
            // is the XROS1.0 one.
            var visionOSPath = $"{il2cpp_deps}/visionos-toolchain/Xcode.app";
            var visionOSSdkPath = $"{il2cpp_deps}/visionos-toolchain/Xcode.app/Contents/Developer/Platforms/XROS.platform/Developer/SDKs/XROS1.0.sdk";

            var sdk = new VisionOSSdk(XcodeInstallationLocator.SystemInstallationFromPath(visionOSPath),
                XcodePlatformSdk.LocatorFor(XcodePlatformSdk.Identifier.VisionOSDevice).SystemInstallationFromPath(visionOSSdkPath), architecture);

            return new VisionOSToolchain(sdk, "1.0");
        }

        public override global::Bee.NativeProgramSupport.ToolChain UserAvailableToolchainFor(global::Bee.Core.Architecture architecture, NPath toolChainPath, NPath sysRootPath, bool targetIsSimulator = false)
        {
            var xcodeMinVersion = new Version(15, 0);
            var platformSdkMinVersion = new Version(1, 0);

            // Both paths must be non-null to use the custom SDK. If only one is given, the call
            // falls through to the host check and the installed-Xcode lookup.
            if (toolChainPath != null && sysRootPath != null)
                return new VisionOSToolchain(new VisionOSSdkWithCustomToolchainPath(architecture, toolChainPath, sysRootPath), "1.0");

            // The arm64 locator's Dummy entry is used only to ask whether this host can build
            // visionOS at all.
            if (!VisionOSSdk.LocatorArm64.Dummy.SupportedOnHostPlatform)
                throw new ToolchainNotFoundException("C++ code builder is unable to build C++ code. VisionOS builds are not supported on this platform.");
            
            // The simulator flag picks the simulator identifier, with a minimum of Xcode 15.0 and
            // platform SDK 1.0.
            return new VisionOSToolchain(LookupSdk(targetIsSimulator ? XcodePlatformSdk.Identifier.VisionOSSimulator : XcodePlatformSdk.Identifier.VisionOSDevice, architecture, xcodeMinVersion, platformSdkMinVersion), "1.0");
        }

        public override WarningAndPolicy[] WarningPoliciesFor(CompilationRequestConfiguration config)
        {
            var base_policies = base.WarningPoliciesFor(config);
            var additional_policies = new List<string>
            {
                "unused-command-line-argument"
            };

            // The added warnings get the Silent policy and are appended after the base policies.
            return base_policies.Concat(additional_policies.Select(s => new WarningAndPolicy(s, WarningPolicy.Silent))).ToArray();
        }

        /// <summary>
        /// For example, simulator arm64 gives "visionos_sim_arm64" and device x64 gives
        /// "visionos_x64". Any other architecture adds no suffix.
        /// </summary>
        protected override string Il2CppBaselibPlatformNameFor(CompilationRequestConfiguration config)
        {
            var platform = "visionos";
            if (config.ToolChain.Sdk.TargetsSimulator)
            {
                platform = $"{platform}_sim";
            }
            
            if (config.ToolChain.Sdk.Architecture == global::Bee.Core.Architecture.Arm64)
            {
                platform = $"{platform}_arm64";
            }
            else if (config.ToolChain.Sdk.Architecture == global::Bee.Core.Architecture.x64)
            {
                platform = $"{platform}_x64";
            }
            
            return platform;
        }
    }
} 
