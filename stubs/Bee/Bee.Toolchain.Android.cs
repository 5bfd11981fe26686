// Stand-in for the Bee build system's Bee.Toolchain.Android, not rebuilt: the Android platform; the Android NDK,
// found on disk by its source.properties (its version), that can build where it holds clang for this host, with its
// locator and the pinned r23b; the NDK's clang toolchain with Android's compiler and linker settings, which writes
// clang's target into its command lines. No compiler is run.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Bee.Core;
using Bee.NativeProgramSupport;
using Bee.Toolchain.GNU;
using Bee.Toolchain.LLVM;
using NiceIO;

namespace Bee.Toolchain.Android
{
    public record AndroidPlatform : Platform
    {
        public override string Name => "Android";
    }

    public class AndroidNdk : Sdk, IComparable<AndroidNdk>
    {
        public AndroidNdk(Architecture architecture, NPath path, Version version) : base(architecture)
        {
            Path = path;
            Version = version;
        }

        public static AndroidNdkLocator Locator(Architecture architecture) => new AndroidNdkLocator(architecture);

        public override Platform Platform => new AndroidPlatform();

        public override NPath Path { get; }

        public override Version Version { get; }

        public NPath LlvmTools => Path.Combine($"toolchains/llvm/prebuilt/{HostPlatform.Pick("linux-x86_64", "darwin-x86_64", "windows-x86_64")}/bin");

        // the binutils of the target, beside the LLVM tools (NDKs before r23)
        public NPath GNUTools => LlvmTools.Parent.Combine(TargetTriple, "bin");

        public bool CanBuild => CppCompilerPath.FileExists();

        public override NPath BinPath => LlvmTools;

        public override NPath SysRoot => LlvmTools.Parent.Combine("sysroot");

        public override NPath CppCompilerPath => LlvmTools.Combine($"clang++{HostPlatform.Exe}");

        public override NPath DynamicLinkerPath => CppCompilerPath;

        public override NPath StaticLinkerPath => LlvmTools.Combine($"llvm-ar{HostPlatform.Exe}");

        internal string TargetTriple => Architecture switch
        {
            Arm64Architecture => "aarch64-linux-android",
            ARMv7Architecture => "arm-linux-androideabi",
            x86Architecture => "i686-linux-android",
            x64Architecture => "x86_64-linux-android",
            _ => throw new ArgumentException($"Architecture {Architecture} not supported by the Android NDK")
        };

        public int CompareTo(AndroidNdk other) => Version.CompareTo(other.Version);
    }

    public class AndroidNdkR23B : AndroidNdk
    {
        public static readonly Version k_Version = new Version(23, 1, 7779620);

        public AndroidNdkR23B(Architecture architecture, NPath path, Version version) : base(architecture, path, version)
        {
        }
    }

    public class AndroidNdkLocator
    {
        readonly Architecture _architecture;

        internal AndroidNdkLocator(Architecture architecture) => _architecture = architecture;

        // the NDK at the path, of the version its source.properties gives; null where there is none
        public AndroidNdk UseSpecific(NPath path)
        {
            var properties = path.Combine("source.properties");
            if (!properties.FileExists())
                return null;
            var revision = Regex.Match(properties.ReadAllText(), @"Pkg\.Revision\s*=\s*([\d.]+)").Groups[1].Value;
            return new AndroidNdk(_architecture, path, Version.Parse(revision));
        }

        // the NDK that ANDROID_NDK_ROOT names
        public AndroidNdk UserDefault => Environment.GetEnvironmentVariable("ANDROID_NDK_ROOT") is { } root ? UseSpecific(root) : null;

        // the NDKs installed side by side in the Android SDK that ANDROID_SDK_ROOT names
        public IEnumerable<AndroidNdk> SystemInstalledSdks =>
            Environment.GetEnvironmentVariable("ANDROID_SDK_ROOT") is { } sdkRoot && Directory.Exists($"{sdkRoot}/ndk")
                ? Directory.GetDirectories($"{sdkRoot}/ndk").Select(d => UseSpecific(d)).Where(ndk => ndk != null).ToArray()
                : Array.Empty<AndroidNdk>();
    }

    public class AndroidNdkToolchain : ElfToolchain
    {
        // the lowest Android API level the code runs on
        const int MinApiLevel = 22;

        public AndroidNdkToolchain(AndroidNdk ndk) : base(ndk)
        {
        }

        public override CLikeCompilerSettings CppCompilerSettings => new AndroidNdkCompilerSettings { ToolChain = this };

        public override DynamicLinker DynamicLinker => new AndroidNdkDynamicLinker { ToolChain = this };

        internal string Target => $"--target={(Architecture.IsArmv7 ? "armv7a-linux-androideabi" : ((AndroidNdk)Sdk).TargetTriple)}{MinApiLevel}";
    }

    public record AndroidNdkCompilerSettings : ClangCompilerSettings
    {
        public bool Thumb { get; init; }

        public bool PacBti { get; init; }

        public AndroidNdkCompilerSettings WithThumb(bool thumb) => this with { Thumb = thumb };

        public AndroidNdkCompilerSettings WithPacBti(bool pacBti) => this with { PacBti = pacBti };

        internal override IEnumerable<string> CommandLineFor(NPath source, NPath objectFile)
        {
            yield return ((AndroidNdkToolchain)ToolChain).Target;
            if (ToolChain.Architecture.IsArmv7)
                yield return Thumb ? "-mthumb" : "-marm";
            if (PacBti)
                yield return "-mbranch-protection=standard";
            foreach (var argument in base.CommandLineFor(source, objectFile))
                yield return argument;
        }
    }

    public record AndroidNdkDynamicLinker : LdDynamicLinker
    {
        public bool ExportAllDynamicSymbols { get; init; }

        public string[] WrappedSymbols { get; init; } = Array.Empty<string>();

        public AndroidNdkDynamicLinker WithExportAllDynamicSymbols(bool exportAllDynamicSymbols) => this with { ExportAllDynamicSymbols = exportAllDynamicSymbols };

        public AndroidNdkDynamicLinker WithWrappedSymbol(string symbol) => this with { WrappedSymbols = WrappedSymbols.Append(symbol).ToArray() };

        internal override IEnumerable<string> CommandLineFor(NativeProgramFormat format, NPath output, NPath[] objectFiles, PrecompiledLibrary[] libraries)
        {
            yield return ((AndroidNdkToolchain)ToolChain).Target;
            if (ExportAllDynamicSymbols)
                yield return "-Wl,--export-dynamic";
            foreach (var symbol in WrappedSymbols)
                yield return $"-Wl,--wrap,{symbol}";
            foreach (var argument in base.CommandLineFor(format, output, objectFiles, libraries))
                yield return argument;
        }
    }

    public static class AndroidNativeProgramExtensions
    {
        public static SettingsCustomizations<AndroidNdkCompilerSettings> CompilerSettingsForAndroid(this NativeProgram program) => new SettingsCustomizations<AndroidNdkCompilerSettings>(program);

        public static SettingsCustomizations<AndroidNdkDynamicLinker> DynamicLinkerSettingsForAndroid(this NativeProgram program) => new SettingsCustomizations<AndroidNdkDynamicLinker>(program);
    }
}
