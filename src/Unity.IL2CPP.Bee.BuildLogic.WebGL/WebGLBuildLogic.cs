/*
 * Supplies WebGL-specific IL2CPP build settings on top of the Clang-based platform logic: the
 * baselib library path, extra warning policies and Emscripten toolchain selection. An SDK passed
 * to the constructor overrides all locator-based lookup in UserAvailableToolchainFor.
 * PinnedToolchainFor instead always builds an SDK from a host-specific folder under the given
 * dependencies directory.
 */
using System;
using System.Linq;
using Bee.NativeProgramSupport;
using Bee.Tools;
using NiceIO;
using Unity.IL2CPP.Api;
using System.Collections.Generic;
using Bee.Core;
using Bee.Toolchain.Emscripten;

namespace Unity.IL2CPP.Bee.BuildLogic.WebGL
{
    public class WebGLBuildLogic : ClangBasedPlatformBuildLogic
    {
        public override Platform Platform => new WebGLPlatform();
        public EmscriptenSdk Sdk { get; }

        /// <summary>
        /// Passes a null SDK, so toolchain selection falls back to locating one.
        /// </summary>
        public WebGLBuildLogic(EnvironmentData data) : this(data, null)
        {
        }

        public WebGLBuildLogic(EnvironmentData data, EmscriptenSdk sdk) : base(data)
        {
            Sdk = sdk;
        }

        protected override PrecompiledLibrary[] GetBaseLibLibrariesForBaselibDirPath(NPath baseLibDir,
            NativeProgramConfiguration configuration)
        {
            // Returns exactly one static library, whose file extension comes from the
            // configuration's toolchain.
            return new PrecompiledLibrary[]
            {
                new StaticLibrary($"{baseLibDir}/baselib.{configuration.ToolChain.StaticLibraryFormat.Extension}")
            };
        }

        public override WarningAndPolicy[] WarningPoliciesFor(CompilationRequestConfiguration config)
        {
            // The "#warnings" entry gets the default policy and comes before the base class
            // policies.
            return new List<string>() {
                "#warnings",
            }.Select(s => new WarningAndPolicy(s, WarningPolicy.Default))
            .Concat(base.WarningPoliciesFor(config)).ToArray();
        }

        public override ToolChain UserAvailableToolchainFor(Architecture architecture, NPath toolChainPath,
            NPath sysRootPath = null, bool targetIsSimulator = false)
        {
            if (Sdk != null)
                return new EmscriptenToolchain(Sdk);

            switch (architecture)
            {
                case WasmArchitecture _:
                    // Lookup order is the user's default SDK, then the first system-installed SDK,
                    // then a toolchain from the store; any non-Wasm architecture throws instead.
                    return EmscriptenSdk.LocatorWasm.UserDefault != null
                        ? new EmscriptenToolchain(EmscriptenSdk.LocatorWasm.UserDefault)
                        : EmscriptenSdk.LocatorWasm.SystemInstalledSdks.FirstOrDefault() != null
                            ? new EmscriptenToolchain(EmscriptenSdk.LocatorWasm.SystemInstalledSdks.FirstOrDefault())
                            : ToolChain.Store.Emscripten().Sdk_2_0_19_6().Wasm();
                default:
                    throw new ArgumentException($"Unsupported architecture {architecture}");
            }
        }


        public override ToolChain PinnedToolchainFor(Architecture architecture, NPath il2cpp_deps)
        {
            // HostPlatform.Pick chooses the SDK folder name by host platform, and the SDK is
            // created with system32bits set to false.
            return new EmscriptenToolchain(new EmscriptenSdk($"{il2cpp_deps}/{HostPlatform.Pick("emscripten-linux-x64", "emscripten-mac-x64", "emscripten-mac-arm64", "emscripten-win-x64")}", architecture: architecture, system32bits: false));
        }
    }
}
