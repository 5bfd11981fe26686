/*
 * Configures IL2CPP builds for Linux with clang. It sets compiler defines, linker flags, system
 * libraries and warning policies, and it picks a toolchain. The toolchain comes either from a path
 * the user gives, checked on disk, or from pinned packages under the dependencies folder. The SDK
 * subclass lets a user toolchain carry its own sysroot and static linker path. Debug symbols stay
 * inside the built binary, so symbol lookup reads the program itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bee.Core;
using Bee.NativeProgramSupport;
using Bee.NativeProgramSupport.Building;
using Bee.Toolchain.GNU;
using Bee.Toolchain.Linux;
using Bee.Tools;
using NiceIO;
using Unity.IL2CPP.Api;

namespace Unity.IL2CPP.Bee.BuildLogic.Linux
{
    public class LinuxClangSystemSdkWithCustomToolchainPath : LinuxClangSdk
    {
        private NPath m_SysRoot;
        private NPath m_StaticLinkerPath;

        /// <summary>
        /// The base constructor gets fixed defaults. The sysroot and the static linker are kept
        /// here and returned by the two overrides below.
        /// </summary>
        public LinuxClangSystemSdkWithCustomToolchainPath(Architecture arch, NPath toolchain, NPath sysRoot, NPath staticLinkerPath,  Version osVersion, Version clangVersion) :
            base(arch, toolchain, osVersion, clangVersion, false, "", "", null, null, false)
        {
            m_SysRoot = sysRoot;
            m_StaticLinkerPath = staticLinkerPath;
        }
        
        public override NPath SysRoot => m_SysRoot;
        public override NPath StaticLinkerPath => m_StaticLinkerPath;
    }
    
    public class LinuxBuildLogic : ClangBasedPlatformBuildLogic
    {
        /// <summary>
        /// Each access builds a new LinuxPlatform instance.
        /// </summary>
        public override Platform Platform => new LinuxPlatform();

        public override void ConfigureGeneratedCodeProgram(NativeProgram generatedCodeProgram)
        {
            // no special configuration necessary
        }

        public override void ApplySettingsValidForAllPrograms(NativeProgram program)
        {
            // The base settings are applied first. The additions below only take effect for
            // programs built for this platform.
            base.ApplySettingsValidForAllPrograms(program);
            program.CompilerSettings().Add(
                ForMyPlatform,
                c => c.WithCppLanguageVersion(CppLanguageVersion.Cpp14).WithDefines("_GNU_SOURCE", "LINUX", "__STDC_FORMAT_MACROS")
            );

            program.DynamicLinkerSettings().Add(
                ForMyPlatform,
                l => l.WithCustomFlags_workaround("-Wl,--export-dynamic")
            );

            program.DynamicLinkerSettingsForLinux().Add(
                ForMyPlatform,
                l => l.WithSplitOutStrippedSymbols(false).WithPutDebugSymbolsNextToExecutable(false)
            );
        }

        public override void ConfigureReusableNativePrograms(ReusableNativePrograms reusableNativePrograms)
        {
            // Both the big and the tiny libil2cpp link dl and pthread.
            foreach (var reusableProgram in new[] { reusableNativePrograms.BigLibIL2CPP, reusableNativePrograms.TinyLibIL2CPP})
            {
                reusableProgram.Libraries.Add(ForMyPlatform, new SystemLibrary("dl"));
                reusableProgram.Libraries.Add(ForMyPlatform, new SystemLibrary("pthread"));
            }
        }

        public override WarningAndPolicy[] WarningPoliciesFor(CompilationRequestConfiguration config)
        {
            // These two warnings are silenced, and their policies come before the base class
            // policies in the returned array.
            return new List<string> {
                "extern-initializer",
                "deprecated-declarations"
            }.Select(s => new WarningAndPolicy(s, WarningPolicy.Silent)).Concat(base.WarningPoliciesFor(config)).ToArray();
        }

        public override ToolChain UserAvailableToolchainFor(Architecture architecture, NPath toolChainPath, NPath sysRootPath, bool targetIsSimulator = false)
        {
            // Any architecture other than x64 is rejected here.
            if (architecture != Architecture.x64)
                throw new ArgumentException(architecture.ToString(), nameof(architecture));
            
            // A null path falls back to /usr, so the compiler is looked for at /usr/bin/clang.
            toolChainPath = toolChainPath ?? "/usr";
            
            NPath clang = $"{toolChainPath}/bin/clang{HostPlatform.Exe}";
            if (!clang.FileExists())
                throw new ToolchainNotFoundException($"Could not find a clang compiler at {clang}");

            // The static linker is searched in order: llvm-ar, then llvm-ar-6.0, then ar. The
            // first file that exists is used.
            NPath ar = $"{toolChainPath}/bin/llvm-ar{HostPlatform.Exe}";
            if (!ar.FileExists())
            {
                ar = $"{toolChainPath}/bin/llvm-ar-6.0{HostPlatform.Exe}";
                if (!ar.FileExists())
                {
                    ar = $"{toolChainPath}/bin/ar{HostPlatform.Exe}";
                    if (!ar.FileExists())
                        throw new ToolchainNotFoundException(
                            $"Could not find a static linker at {toolChainPath}/bin/llvm-ar{HostPlatform.Exe}");
                }
            }

            // Both the OS version and the clang version are passed as empty Version instances.
            var sdk = new LinuxClangSystemSdkWithCustomToolchainPath(architecture, toolChainPath, sysRootPath, ar, new Version(), new Version());
            return new LinuxClangToolchain(sdk);
        }

        public override ToolChain PinnedToolchainFor(Architecture architecture, NPath il2cpp_deps)
        {
            // Both package roots are built from il2cpp_deps, and nothing here checks that they
            // exist.
            NPath stevedorePackageRoot = $"{il2cpp_deps}/toolchain-llvm-centos";
            NPath sysrootStevedorePackageRoot = $"{il2cpp_deps}/sysroot-gcc-glibc-x64";
            var sdk = new LinuxClangStevedoreSdk(architecture, stevedorePackageRoot, new Version(7, 7, 1908), new Version(9, 0, 1), "x86_64-glibc2.17-linux-gnu", "",
                sysrootStevedorePackageRoot.Combine("usr"), stevedorePackageRoot.Combine("bin"), sysrootStevedorePackageRoot, true);
            return new LinuxClangToolchain(sdk);
        }

        public LinuxBuildLogic(EnvironmentData environmentData) : base(environmentData)
        {
        }
        
        protected override NPath SymbolFileForUsymFrom(BuiltNativeProgram builtNativeProgram) => builtNativeProgram.Path;
    }
}
