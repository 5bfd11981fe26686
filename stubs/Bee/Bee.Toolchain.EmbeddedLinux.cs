// Stand-in for the Bee build system's Bee.Toolchain.EmbeddedLinux, not rebuilt: the embedded Linux platform; its SDK
// (a folder holding a sysroot per target, used with a clang toolchain folder); the clang toolchain with embedded
// Linux's compiler and linker settings, which writes clang's target into its command lines. No compiler is run.
using System;
using System.Collections.Generic;
using System.Linq;
using Bee.Core;
using Bee.NativeProgramSupport;
using Bee.Toolchain.GNU;
using Bee.Toolchain.LLVM;
using NiceIO;

namespace Bee.Toolchain.EmbeddedLinux
{
    public record EmbeddedLinuxPlatform : Platform
    {
        public override string Name => "EmbeddedLinux";
    }

    // the versions of the SDKs that are provided for embedded Linux
    public static class EmbeddedLinuxSdkProvider
    {
        public static Version GLibCVersion { get; } = new Version(2, 17);

        public static Version ClangVersion { get; } = new Version(9, 0, 1);
    }

    public class EmbeddedLinuxSdk : Sdk
    {
        readonly NPath _toolchainPath;

        public EmbeddedLinuxSdk(Architecture architecture, NPath path, string llvmTarget, NPath toolchainPath, Version glibcVersion, Version clangVersion, bool isDownloadable)
            : base(architecture)
        {
            Path = path;
            LlvmTarget = llvmTarget;
            _toolchainPath = toolchainPath;
        }

        public override Platform Platform => new EmbeddedLinuxPlatform();

        public override NPath Path { get; }

        internal string LlvmTarget { get; }

        public override NPath BinPath => _toolchainPath.Combine("bin");

        public override NPath SysRoot => Path.Combine(LlvmTarget, "sysroot");

        public override NPath CppCompilerPath => BinPath.Combine($"clang++{HostPlatform.Exe}");

        public override NPath DynamicLinkerPath => CppCompilerPath;

        public override NPath StaticLinkerPath => BinPath.Combine($"llvm-ar{HostPlatform.Exe}");
    }

    public class EmbeddedLinuxToolchain : ElfToolchain
    {
        public EmbeddedLinuxToolchain(EmbeddedLinuxSdk sdk) : base(sdk)
        {
        }

        public override CLikeCompilerSettings CppCompilerSettings => new EmbeddedLinuxCompilerSettings { ToolChain = this };

        public override DynamicLinker DynamicLinker => new EmbeddedLinuxDynamicLinker { ToolChain = this };

        internal string Target => $"--target={((EmbeddedLinuxSdk)Sdk).LlvmTarget}";
    }

    public record EmbeddedLinuxCompilerSettings : ClangCompilerSettings
    {
        public bool GenerateUnwindTables { get; init; }

        public EmbeddedLinuxCompilerSettings WithGenerateUnwindTables(bool generateUnwindTables) => this with { GenerateUnwindTables = generateUnwindTables };

        internal override IEnumerable<string> CommandLineFor(NPath source, NPath objectFile)
        {
            yield return ((EmbeddedLinuxToolchain)ToolChain).Target;
            if (GenerateUnwindTables)
                yield return "-funwind-tables";
            foreach (var argument in base.CommandLineFor(source, objectFile))
                yield return argument;
        }
    }

    public record EmbeddedLinuxDynamicLinker : LdDynamicLinker
    {
        internal override IEnumerable<string> CommandLineFor(NativeProgramFormat format, NPath output, NPath[] objectFiles, PrecompiledLibrary[] libraries) =>
            base.CommandLineFor(format, output, objectFiles, libraries).Prepend(((EmbeddedLinuxToolchain)ToolChain).Target);
    }

    public static class EmbeddedLinuxNativeProgramExtensions
    {
        public static SettingsCustomizations<EmbeddedLinuxCompilerSettings> CompilerSettingsForEmbeddedLinux(this NativeProgram program) => new SettingsCustomizations<EmbeddedLinuxCompilerSettings>(program);

        public static SettingsCustomizations<EmbeddedLinuxDynamicLinker> DynamicLinkerSettingsForEmbeddedLinux(this NativeProgram program) => new SettingsCustomizations<EmbeddedLinuxDynamicLinker>(program);
    }
}
