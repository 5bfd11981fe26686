// Stand-in for the Bee build system's Bee.Toolchain.Linux, not rebuilt: the Linux platform, the clang SDKs (a
// toolchain folder, or one unpacked from Stevedore) and the clang toolchain, which names clang++ and ar from the
// SDK's bin folder. No compiler is run.
using System;
using Bee.Core;
using Bee.NativeProgramSupport;
using Bee.Toolchain.GNU;
using Bee.Toolchain.LLVM;
using NiceIO;

namespace Bee.Toolchain.Linux
{
    public record LinuxPlatform : Platform
    {
        public override string Name => "Linux";
    }

    public class LinuxClangSdk : Sdk
    {
        readonly NPath _sysRoot;

        public LinuxClangSdk(Architecture architecture, NPath path, Version osVersion, Version clangVersion, bool isDownloadable, string targetTriple, string toolSuffix, NPath gccToolchain, NPath sysRoot, bool useLld)
            : base(architecture)
        {
            Path = path;
            _sysRoot = sysRoot;
        }

        public override Platform Platform => new LinuxPlatform();

        public override NPath Path { get; }

        public override NPath SysRoot => _sysRoot;

        public override NPath CppCompilerPath => BinPath.Combine($"clang++{HostPlatform.Exe}");

        public override NPath DynamicLinkerPath => CppCompilerPath;

        public override NPath StaticLinkerPath => BinPath.Combine($"llvm-ar{HostPlatform.Exe}");
    }

    public class LinuxClangStevedoreSdk : LinuxClangSdk
    {
        public LinuxClangStevedoreSdk(Architecture architecture, NPath path, Version osVersion, Version clangVersion, string targetTriple, string toolSuffix, NPath gccToolchain, NPath binPath, NPath sysRoot, bool useLld)
            : base(architecture, path, osVersion, clangVersion, true, targetTriple, toolSuffix, gccToolchain, sysRoot, useLld)
        {
            BinPath = binPath;
        }

        public override NPath BinPath { get; }
    }

    public class LinuxClangToolchain : ElfToolchain
    {
        public LinuxClangToolchain(LinuxClangSdk sdk) : base(sdk)
        {
        }

        public override CLikeCompilerSettings CppCompilerSettings => new ClangCompilerSettings { ToolChain = this };
    }

    public static class LinuxNativeProgramExtensions
    {
        public static SettingsCustomizations<LdDynamicLinker> DynamicLinkerSettingsForLinux(this NativeProgram program) => new SettingsCustomizations<LdDynamicLinker>(program);
    }
}
