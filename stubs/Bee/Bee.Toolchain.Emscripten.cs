// Stand-in for the Bee build system's Bee.Toolchain.Emscripten, not rebuilt: the WebGL platform; the Emscripten SDK
// (a folder holding emscripten's em++ and emar) with its locator, and the SDKs that Bee would download with Stevedore;
// the Emscripten toolchain, which makes no dynamic libraries; the executable format with its own extension (e.g.
// html). No compiler is run.
using System;
using System.Collections.Generic;
using Bee.Core;
using Bee.NativeProgramSupport;
using Bee.Toolchain.GNU;
using Bee.Toolchain.LLVM;
using NiceIO;

namespace Bee.Toolchain.Emscripten
{
    public record WebGLPlatform : Platform
    {
        public override string Name => "WebGL";
    }

    public class EmscriptenSdk : Sdk
    {
        public EmscriptenSdk(NPath path, Architecture architecture, bool system32bits) : base(architecture) => Path = path;

        public static EmscriptenSdkLocator LocatorWasm { get; } = new EmscriptenSdkLocator(EmscriptenArchitecture.Wasm);

        public override Platform Platform => new WebGLPlatform();

        public override NPath Path { get; }

        public override NPath BinPath => Path.Combine("emscripten");

        public override NPath CppCompilerPath => BinPath.Combine("em++");

        public override NPath DynamicLinkerPath => CppCompilerPath;

        public override NPath StaticLinkerPath => BinPath.Combine("emar");
    }

    public class EmscriptenSdkLocator
    {
        readonly Architecture _architecture;

        internal EmscriptenSdkLocator(Architecture architecture) => _architecture = architecture;

        // the SDK of the emsdk that EMSDK names, where it holds em++
        public EmscriptenSdk UserDefault =>
            Environment.GetEnvironmentVariable("EMSDK") is { } emsdk && new NPath($"{emsdk}/upstream/emscripten/em++").FileExists()
                ? new EmscriptenSdk($"{emsdk}/upstream", _architecture, false)
                : null;

        // emsdk has no place of its own on the system: it is wherever EMSDK says
        public IEnumerable<EmscriptenSdk> SystemInstalledSdks => Array.Empty<EmscriptenSdk>();
    }

    public class EmscriptenToolchain : ToolChain
    {
        public EmscriptenToolchain(EmscriptenSdk sdk) : base(sdk)
        {
            ExecutableFormat = new EmscriptenExecutableFormat(this, "js");
            StaticLibraryFormat = new StaticLibraryFormat(this, "a");
        }

        public override NativeProgramFormat ExecutableFormat { get; }

        // none: the libraries of a program are linked into it statically
        public override NativeProgramFormat DynamicLibraryFormat => null;

        public override NativeProgramFormat StaticLibraryFormat { get; }

        public override CLikeCompilerSettings CppCompilerSettings => new ClangCompilerSettings { ToolChain = this };

        // em++ links as a gcc-style driver does
        public override DynamicLinker DynamicLinker => new LdDynamicLinker { ToolChain = this };

        public override StaticLinker StaticLinker => new ArStaticLinker { ToolChain = this };
    }

    public class EmscriptenExecutableFormat : ExecutableFormat
    {
        public EmscriptenExecutableFormat(ToolChain toolChain, string extension) : base(toolChain, extension)
        {
        }
    }

    public static class EmscriptenToolChainStoreExtensions
    {
        public static EmscriptenToolChainStore Emscripten(this ToolChainStore store) => new EmscriptenToolChainStore();
    }

    // the SDKs that Bee downloads as Stevedore artifacts
    public class EmscriptenToolChainStore
    {
        public EmscriptenStevedoreSdk Sdk_2_0_19_6() => new EmscriptenStevedoreSdk($"emscripten-2.0.19-6_{HostPlatform.Pick("linux-x64", "mac-x64", "win-x64")}");
    }

    public class EmscriptenStevedoreSdk
    {
        readonly string _artifact;

        // the stand-in has no Stevedore manifest: a build program that enforces one gets its error; nothing is downloaded
        internal EmscriptenStevedoreSdk(string artifact)
        {
            _artifact = artifact;
            var stevedore = Backend.Current.StevedoreSettings;
            if (stevedore != null && stevedore.EnforceManifest)
                stevedore.OnManifestEnforcementError(new Exception($"{artifact} is not in the Stevedore manifest"));
        }

        public ToolChain Wasm() => new EmscriptenToolchain(new EmscriptenSdk(Backend.Current.ArtifactsPath.Combine("Stevedore", _artifact), EmscriptenArchitecture.Wasm, false));
    }
}
