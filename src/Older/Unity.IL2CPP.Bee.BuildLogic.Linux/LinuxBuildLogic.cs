/*
 * Supplies the Linux build settings for IL2CPP output on top of the shared clang-based platform
 * logic. A clang SDK subclass keeps a sysroot chosen by the caller. UserAvailableToolchainFor
 * builds its toolchain from that SDK after checking that a clang binary exists. The settings
 * methods add C++14, GNU defines, dynamic symbol export, the dl and pthread libraries and two
 * silenced warnings. PostProcessBuiltNativeProgram can also schedule a usym generation step and
 * add the usym file as a deployable.
 */
using System;
using System.Linq;
using Bee;
using Bee.Toolchain.GNU;
using Bee.Toolchain.Linux;
using Bee.Core;
using Bee.NativeProgramSupport;
using Bee.Tools;
using NiceIO;
using Unity.IL2CPP.Api;

namespace Unity.IL2CPP.Bee.BuildLogic.Linux
{
    /// <summary>
    /// A clang SDK whose sysroot is fixed when it is built, instead of coming from the base class.
    /// </summary>
    public class LinuxClangSystemSdkWithCustomToolchainPath : LinuxClangSdk
    {
        private NPath m_SysRoot;

        public LinuxClangSystemSdkWithCustomToolchainPath(Architecture arch, NPath toolchain, NPath sysRoot, Version osVersion, Version clangVersion) : base(arch, toolchain, osVersion, clangVersion, false)
        {
            m_SysRoot = sysRoot;
        }

        /// <summary>
        /// Returns the sysroot given to the constructor unchanged, including null.
        /// </summary>
        public override NPath SysRoot => m_SysRoot;
    }

    public class LinuxBuildLogic :  ClangBasedPlatformBuildLogic
    {
        public override Platform Platform => new LinuxPlatform();

        /// <summary>
        /// Allow the platform to do any extra configuration on the generated code library.
        /// </summary>
        /// <param name="generatedCodeProgram"></param>
        public override void ConfigureGeneratedCodeProgram(NativeProgram generatedCodeProgram)
        {
        }

        public override void ApplySettingsValidForAllPrograms(NativeProgram program)
        {
            base.ApplySettingsValidForAllPrograms(program);
            // Each block is registered under ForMyPlatform and is added alongside the base
            // settings applied just above, not in place of them.
            program.CompilerSettings().Add(
                ForMyPlatform,
                c => c.WithCppLanguageVersion(CppLanguageVersion.Cpp14).WithDefines("_GNU_SOURCE", "LINUX", "__STDC_FORMAT_MACROS")
            );

            program.LinkerSettings().Add(
                ForMyPlatform,
                l => l.WithCustomFlags_workaround("-Wl,--export-dynamic")
            );

            // Debug symbols stay inside the binary rather than being split into a separate file or
            // placed beside the executable.
            program.DynamicLinkerSettingsForLinux().Add(
                ForMyPlatform,
                l => l.WithSplitOutStrippedSymbols(false).WithPutDebugSymbolsNextToExecutable(false)
            );
        }

        public override WarningAndPolicy[] WarningPoliciesFor(CompilationRequestConfiguration config)
        {
            // The two named warnings are mapped to the Silent policy, and the base class policies
            // are appended after them.
            return new[]
            {
                    "extern-initializer", // Extern initializer is not supported (CS:0090)
                    "deprecated-declarations"
                }.Select(s => new WarningAndPolicy(s, WarningPolicy.Silent)).Concat(base.WarningPoliciesFor(config)).ToArray();
        }

        public override void ConfigureReusableNativePrograms(ReusableNativePrograms reusableNativePrograms)
        {
            // Both runtime library variants get the same two system libraries.
            foreach (var reusableProgram in new[] { reusableNativePrograms.BigLibIL2CPP, reusableNativePrograms.TinyLibIL2CPP})
            {
                reusableProgram.Libraries.Add(ForMyPlatform, new SystemLibrary("dl"));
                reusableProgram.Libraries.Add(ForMyPlatform, new SystemLibrary("pthread"));
            }
        }

        public override global::Bee.NativeProgramSupport.ToolChain UserAvailableToolchainFor(Architecture architecture, NPath toolChainPath, NPath sysRootPath)
        {
            // Only x64 is accepted; any other architecture reaches the ArgumentException at the
            // end.
            if (architecture == Architecture.x64) {
                // A null path defaults to /usr, so the check looks for /usr/bin/clang plus the
                // host's executable suffix.
                toolChainPath = toolChainPath ?? "/usr";

                NPath toolchainTestPath = $"{toolChainPath}/bin/clang{HostPlatform.Exe}";

                // Check that the used toolchain actually contains a compiler.
                if(!toolchainTestPath.FileExists())
                    throw new ToolchainNotFoundException($"Could not find a clang compiler at {toolchainTestPath}");

                // Both version arguments are empty Version objects, that is 0.0.
                return new LinuxClangToolchain(new LinuxClangSystemSdkWithCustomToolchainPath(architecture, toolChainPath, sysRootPath, new Version(), new Version()));
            }

            throw new ArgumentException(architecture.ToString(), "architecture");
        }

        public LinuxBuildLogic(EnvironmentData environmentData) : base(environmentData) {
        }
        
        public override BuiltNativeProgram PostProcessBuiltNativeProgram(BuiltNativeProgram builtNativeProgram, ConversionRequest conv, CompilationRequestConfiguration config)
        {
            if (config.SettingsForConversionAndCompilation.GenerateUsymFile)
            {
                var npath = builtNativeProgram.Path; // the path of BuiltNativeProgram is usually the location of the compiled binary
                var generatedCppPath = conv.Generatedcppdir.ToNPath();
                // The symbol path is the binary path itself, which matches the earlier choice to
                // keep debug symbols inside the binary.
                var symbolPath = npath;
                
                var generateUsymFile = new UsymtoolHelper(EnvironmentData, config.SettingsForConversionAndCompilation, npath, symbolPath, generatedCppPath);
                // Registers the usym tool run as a backend action declared with the helper's
                // inputs and outputs. It is scheduled here, not run.
                Backend.Current.AddAction(
                    "GenerateUsymfile",                                     // actionName
                    generateUsymFile.Outputs,                               // outputs
                    generateUsymFile.Inputs,                                // inputs
                    CommandQuoting.ShellQuote(generateUsymFile.Path),       // executableStringForDisplay
                    generateUsymFile.Args                                   // args
                );

                // Attaches the usym file as a deployable of the returned program. When usym
                // generation is off, the program is returned unchanged.
                builtNativeProgram = builtNativeProgram.WithDeployables(new[] {new DeployableFile(generateUsymFile.UsymfilePath)});
            }
            return builtNativeProgram;
        }
    }
}
