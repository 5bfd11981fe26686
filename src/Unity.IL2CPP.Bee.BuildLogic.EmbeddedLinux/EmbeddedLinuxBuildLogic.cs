/*
 * Configures IL2CPP native builds for an embedded Linux target on a clang-based toolchain.
 * Compiler defines, flags, linker options and system libraries are registered with predicates, so
 * each compilation gets only the entries whose platform and architecture checks match its
 * toolchain. Toolchains come either from pinned dependency directories under il2cpp_deps or from
 * user-supplied paths, and both routes map the architecture to an LLVM target triple. Warning
 * policies put platform-specific entries ahead of the base class's entries.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Bee.Core;
using Bee.NativeProgramSupport;
using Bee.NativeProgramSupport.Building;
using Bee.Toolchain.EmbeddedLinux;
using Bee.Toolchain.GNU;
using NiceIO;
using Unity.IL2CPP.Api;
using Bee.Tools;

namespace Unity.IL2CPP.Bee.BuildLogic.EmbeddedLinux;

public class EmbeddedLinuxBuildLogic : ClangBasedPlatformBuildLogic
{
    #region Platform

    public override Platform Platform => new EmbeddedLinuxPlatform();

    #endregion

    #region Public Methods

    public EmbeddedLinuxBuildLogic(EnvironmentData environmentData) : base(environmentData)
    {
    }

    /// <summary>
    /// Settings that apply to every architecture on this platform are added first. Each
    /// architecture predicate then adds its own TARGET_ define. Armv7, x64 and x86 also get a
    /// target flag, while arm64 gets no custom flag here.
    /// </summary>
    void AddToolChainDefinesTo(NativeProgram program)
    {
        var cs = program.CompilerSettingsForEmbeddedLinux();

        cs.Add(ForMyPlatform, c => c
            .WithDefines(new string[]
            {
                "_GNU_SOURCE",
                "LINUX",
                "__STDC_FORMAT_MACROS",
                "__linux__",
            }).WithGenerateUnwindTables(true));

        cs.Add(ForMyPlatformIfX86, c => c.WithDefines("TARGET_X86"));
        cs.Add(ForMyPlatformIfX64, c => c.WithDefines("TARGET_AMD64"));
        cs.Add(ForMyPlatformIfArmv7, c => c.WithDefines("TARGET_ARM"));
        cs.Add(ForMyPlatformIfArm64, c => c.WithDefines("TARGET_ARM64"));

        cs.Add(ForMyPlatformIfArmv7, c => c.WithCustomFlags("-march=armv7-a"));
        cs.Add(ForMyPlatformIfX64, c => c.WithCustomFlags("-m64"));
        cs.Add(ForMyPlatformIfX86, c => c.WithCustomFlags("-m32"));
    }

    /// <summary>
    /// The base settings run first. This method then adds the compiler settings and the dynamic
    /// linker settings for this platform.
    /// </summary>
    public override void ApplySettingsValidForAllPrograms(NativeProgram program)
    {
        base.ApplySettingsValidForAllPrograms(program);

        AddToolChainDefinesTo(program);

        // --export-dynamic puts all symbols into the dynamic symbol table. The other two options
        // keep debug symbols inside the binary rather than writing them to a separate file.
        program.DynamicLinkerSettingsForEmbeddedLinux().Add(ForMyPlatform,
            l => l
                .WithCustomFlags_workaround("-Wl,--export-dynamic")
                .WithSplitOutStrippedSymbols(false)
                .WithPutDebugSymbolsNextToExecutable(false)
        );
    }

    public override void ConfigureGeneratedCodeProgram(NativeProgram generatedCodeProgram)
    {
        // EmbeddedLinux does not need any special settings on the generated code program
    }

    /// <summary>
    /// Each predicate first checks ForMyPlatform, so the architecture-specific settings cannot
    /// apply to builds for other platforms.
    /// </summary>
    public bool ForMyPlatformIfX86(CompilationRequestConfiguration c) => ForMyPlatform(c) && c.ToolChain.Architecture.IsX86;
    public bool ForMyPlatformIfX64(CompilationRequestConfiguration c) => ForMyPlatform(c) && c.ToolChain.Architecture.IsX64;
    public bool ForMyPlatformIfArmv7(CompilationRequestConfiguration c) => ForMyPlatform(c) && c.ToolChain.Architecture.IsArmv7;
    public bool ForMyPlatformIfArm64(CompilationRequestConfiguration c) => ForMyPlatform(c) && c.ToolChain.Architecture.IsArm64;

    public override void ConfigureReusableNativePrograms(ReusableNativePrograms reusableNativePrograms)
    {
        foreach (var program in new NativeProgram[] {reusableNativePrograms.BigLibIL2CPP, reusableNativePrograms.TinyLibIL2CPP})
        {
            // Both the big and the tiny libil2cpp programs link dl and pthread. Only x86 builds
            // also link atomic.
            program.Libraries.Add(ForMyPlatform, new SystemLibrary("dl"), new SystemLibrary("pthread"));
            program.Libraries.Add(ForMyPlatformIfX86, new SystemLibrary("atomic"));
        }
    }

    /// <summary>
    /// A type-pattern switch maps the architecture to a target triple, so ARMv7 gives
    /// arm-embedded-linux-gnueabihf. Any other architecture throws ArgumentException.
    /// </summary>
    public static string GetLLVMTargetFor(Architecture architecture)
    {
        switch (architecture)
        {
            case Arm64Architecture _:
                return "aarch64-embedded-linux-gnu";
            case x64Architecture _:
                return "x86_64-embedded-linux-gnu";
            case ARMv7Architecture _:
                return "arm-embedded-linux-gnueabihf";
            case x86Architecture _:
                return "i686-embedded-linux-gnu";
            default:
                throw new ArgumentException($"Architecture {architecture} not supported by EmbeddedLinux platform");
        }
    }

    /// <summary>
    /// Gives the SDK directory name under il2cpp_deps. It uses the same architecture cases as
    /// GetLLVMTargetFor and throws the same exception for any other architecture.
    /// </summary>
    static string GetStevedoreSdkNameFor(Architecture architecture)
    {
        switch (architecture)
        {
            case Arm64Architecture _:
                return "aarch64-embed-linux-sdk";
            case x64Architecture _:
                return "x86_64-embed-linux-sdk";
            case ARMv7Architecture _:
                return "arm-embed-linux-eabihf-sdk";
            case x86Architecture _:
                return "i686-embed-linux-sdk";
            default:
                throw new ArgumentException($"Architecture {architecture} not supported by EmbeddedLinux platform");
        }
    }

    public override ToolChain PinnedToolchainFor(Architecture architecture, NPath il2cpp_deps)
    {
        var llvmTarget = GetLLVMTargetFor(architecture);
        // HostPlatform.Pick chooses the LLVM package that matches the host OS the build runs on.
        var llvmCompilerDir = $"{il2cpp_deps}/{HostPlatform.Pick("llvm-linux-x64", "llvm-mac-x64", "llvm-win-x64")}";
        var sdkDir = $"{il2cpp_deps}/{GetStevedoreSdkNameFor(architecture)}";

        // If either the compiler directory or the SDK directory is missing, this returns null
        // instead of throwing.
        if (!new NPath(llvmCompilerDir).DirectoryExists() || !new NPath(sdkDir).DirectoryExists()) return null;

        return new EmbeddedLinuxToolchain(new EmbeddedLinuxSdk(architecture, sdkDir, llvmTarget, llvmCompilerDir, EmbeddedLinuxSdkProvider.GLibCVersion, EmbeddedLinuxSdkProvider.ClangVersion, false));
    }

    public override ToolChain UserAvailableToolchainFor(Architecture architecture, NPath toolChainPath, NPath sysRootPath = null, bool targetIsSimulator = default)
    {
        // The SDK root is two levels above the sysroot, so .../sdk/arch/sysroot gives .../sdk. A
        // null sysRootPath gives a null sdkDir.
        var sdkDir = sysRootPath?.Parent.Parent;
        // Unlike the pinned path, a missing SDK or toolchain here throws
        // ToolchainNotFoundException.
        if (sdkDir == null || toolChainPath == null)
            throw new ToolchainNotFoundException("Unable to find an EmbeddedLinux sdk or toolchain");
        Version glibcVersion = EmbeddedLinuxSdkProvider.GLibCVersion;
        Version clangVersion = EmbeddedLinuxSdkProvider.ClangVersion;
        string llvmTarget = GetLLVMTargetFor(architecture);
        return new EmbeddedLinuxToolchain(new EmbeddedLinuxSdk(architecture, sdkDir, llvmTarget, toolChainPath, glibcVersion, clangVersion, false));
    }

    public override WarningAndPolicy[] WarningPoliciesFor(CompilationRequestConfiguration config)
    {
        var warningsToBeDisabled = new List<string>
        {
            "extern-initializer"
        };
        
        var warningControl = base.WarningPoliciesFor(config);
        
        // Armv7 builds add return-type to the platform list.
        if (config.ToolChain.Architecture.IsArmv7)
        {
            var warningControlArmv7 = new List<string>
            {
                "return-type"
            };
            warningsToBeDisabled.AddRange(warningControlArmv7);
        }

        // Platform entries come before the base entries, and each one gets WarningPolicy.Default.
        // An armv7 build therefore yields extern-initializer, then return-type, then everything
        // the base class returned.
        return warningsToBeDisabled
            .Select(s => new WarningAndPolicy(s, WarningPolicy.Default)).Concat(warningControl).ToArray();
    }
    #endregion

}
