/*
 * Holds the per-platform build logic base for IL2CPP native builds, plus a holder for shared
 * native programs, an exception for a missing toolchain, and a helper that builds a usymtool
 * command. GetPlatformBuildLogic maps a platform name to a concrete subclass. The constructor
 * builds the ForMyPlatform filter and the SetupBaseLib action, which later attach baselib only to
 * configurations whose toolchain targets this platform. When usym generation is enabled,
 * PostProcessBuiltNativeProgram builds a UsymtoolHelper, registers its command as a backend action
 * and adds the usym file as a deployable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Unity.Api.Attributes;
using NiceIO;
using Unity.IL2CPP;
using Unity.IL2CPP.Api;
using Bee.Core;
using Bee.NativeProgramSupport;
using Bee.Toolchain.GNU;
using Bee.Tools;

namespace Unity.IL2CPP.Bee.BuildLogic
{
    public abstract class PlatformBuildLogic
    {
        public abstract Platform Platform { get; }
        public abstract void ApplySettingsValidForAllPrograms(NativeProgram program);
        public abstract void ConfigureGeneratedCodeProgram(NativeProgram generatedCodeProgram);
        public abstract void ConfigureReusableNativePrograms(ReusableNativePrograms reusableNativePrograms);
        public abstract WarningAndPolicy[] WarningPoliciesFor(CompilationRequestConfiguration config);

        /// <summary>
        /// The default throws ToolchainNotFoundException with the concrete type name and
        /// architecture, so a subclass that does not override this reports no user toolchain for
        /// every architecture.
        /// </summary>
        public virtual ToolChain UserAvailableToolchainFor(Architecture architecture, NPath toolChainPath, NPath sysRootPath = null, bool targetIsSimulator = false) =>
            throw new ToolchainNotFoundException($"{GetType().Name} has no toolchain for {architecture}");

        public virtual ToolChain PinnedToolchainFor(Architecture architecture, NPath il2cpp_deps) =>
            throw new ToolchainNotFoundException($"{GetType().Name} has no pinned toolchain for {architecture}");

        /// <summary>
        /// The switch matches names exactly and is case-sensitive; "tvOS" maps to AppleTVBuildLogic
        /// in the iOS namespace, and any other name throws ArgumentException.
        /// </summary>
        public static PlatformBuildLogic GetPlatformBuildLogic(string platformName, EnvironmentData environmentData)
        {
            switch (platformName)
            {
                case "Linux": return new Linux.LinuxBuildLogic(environmentData);
                case "WindowsDesktop": return new WindowsDesktop.WindowsDesktopBuildLogic(environmentData);
                case "UniversalWindows": return new UniversalWindows.UWPBuildLogic(environmentData);
                case "MacOSX": return new MacOSX.MacOSXBuildLogic(environmentData);
                case "iOS": return new iOS.iOSBuildLogic(environmentData);
                case "tvOS": return new iOS.AppleTVBuildLogic(environmentData);
                case "VisionOS": return new VisionOS.VisionOSBuildLogic(environmentData);
                case "Android": return new Android.AndroidBuildLogic(environmentData);
                case "WebGL": return new WebGL.WebGLBuildLogic(environmentData);
                case "EmbeddedLinux": return new EmbeddedLinux.EmbeddedLinuxBuildLogic(environmentData);
                default: throw new ArgumentException("Unknown platform: " + platformName);
            }
        }

        protected EnvironmentData EnvironmentData { get; }

        public Action<NativeProgram> SetupBaseLib { get; }

        /// <summary>
        /// ForMyPlatform reads the abstract Platform property only when the lambda runs, not during
        /// construction, so the subclass override is in effect by then. SetupBaseLib adds a library
        /// entry guarded by that filter, and the libraries are resolved per configuration.
        /// </summary>
        protected PlatformBuildLogic(EnvironmentData environmentData)
        {
            EnvironmentData = environmentData;
            ForMyPlatform = npc => npc.ToolChain.Platform == Platform;
            SetupBaseLib = program => program.Libraries.Add(ForMyPlatform, settings => GetBaseLibLibraries(settings, environmentData));
        }

        /// <summary>
        /// With no BaselibDirectory set, the path is the distribution's build/baselib folder plus a
        /// config subfolder, e.g. a Debug config whose toolchain identifier is &lt;id&gt; gives
        /// build/baselib/debug_&lt;id&gt;. A set BaselibDirectory is used as is, with no config
        /// subfolder.
        /// </summary>
        PrecompiledLibrary[] GetBaseLibLibraries(NativeProgramConfiguration config, EnvironmentData env)
        {
            if (string.IsNullOrEmpty(env.BaselibDirectory))
            {
                NPath dir = $"{env.Il2CppDistributionDirectory}/build/baselib/{GetBaseLibLibraryFolderForConfig(config)}";
                return GetBaseLibLibrariesForBaselibDirPath(dir, config);
            }
            else
            {
                return GetBaseLibLibrariesForBaselibDirPath(env.BaselibDirectory, config);
            }
        }

        protected virtual NPath GetBaseLibLibraryFolderForConfig(NativeProgramConfiguration config)
        {
            // The cast requires the configuration to be a CompilationRequestConfiguration; any
            // other NativeProgramConfiguration throws InvalidCastException here.
            return BaseLibConfigForProgramConfig(config) + "_" + Il2CppBaselibPlatformNameFor((CompilationRequestConfiguration)config);
        }

        protected virtual string Il2CppBaselibPlatformNameFor(CompilationRequestConfiguration config) => config.ToolChain.LegacyPlatformIdentifier;

        /// <summary>
        /// Returns one static library named baselib, with the file extension taken from the
        /// toolchain's static library format.
        /// </summary>
        protected virtual PrecompiledLibrary[] GetBaseLibLibrariesForBaselibDirPath(NPath baseLibDir, NativeProgramConfiguration configuration)
        {
            return new PrecompiledLibrary[]
            {
                new StaticLibrary($"{baseLibDir}/baselib.{configuration.ToolChain.StaticLibraryFormat.Extension}"),
            };
        }

        protected string BaseLibConfigForProgramConfig(NativeProgramConfiguration config)
        {
            // Only CodeGen.Debug selects the debug build; every other code generation setting uses
            // release.
            return config.Config == CodeGen.Debug ? "debug" : "release";
        }

        public Func<CompilationRequestConfiguration, bool> ForMyPlatform { get; }
        /// <summary>
        /// True only for configurations on this platform whose settings request a package built for
        /// testing.
        /// </summary>
        public Func<CompilationRequestConfiguration, bool> ForTestPackageOnMyPlatform => npc => ForMyPlatform(npc) && npc.CompilationSettings.BuildPackageForTesting;

        /// <summary>
        /// These defaults return null for the Boehm GC library and the platform distribution
        /// directory, and return the app package unchanged.
        /// </summary>
        public virtual ILibrary BoehmGCLibraryFor(CompilationRequestConfiguration config) => null;
        public virtual NPath PlatformDistributionDirectoryFor(CompilationRequestConfiguration config) => null;
        public virtual AppPackage ConfigureAppPackage(AppPackage appPackage, BuildLogic.ConversionResultNativeProgram conv) => appPackage;

        // here be convenience accessors

        protected NPath Il2CppDistributionDirectory => EnvironmentData.Il2CppDistributionDirectory;
        /// <summary>
        /// Each directory is the distribution directory joined with a relative path from the
        /// environment data.
        /// </summary>
        protected NPath MonoSourcesDirectory => $"{Il2CppDistributionDirectory}/{EnvironmentData.MonoSourcesDirectory}";

        protected NPath BigLibIl2CppDirectory => $"{Il2CppDistributionDirectory}/{EnvironmentData.BigLibIl2CppDirectory}";
        protected NPath TinyLibIl2CppDirectory => $"{Il2CppDistributionDirectory}/{EnvironmentData.TinyLibIl2CppDirectory}";
        protected NPath BdwgcDirectory => $"{Il2CppDistributionDirectory}/{EnvironmentData.BdwgcDirectory}";

        /// <summary>
        /// Tiny lib is chosen only for the UnityTiny profile with the debugger off; IfBigLibIl2Cpp
        /// is its exact negation, so every configuration matches exactly one of the two.
        /// </summary>
        protected static Func<CompilationRequestConfiguration, bool> IfTinyLibIl2Cpp { get; } = npc =>
        {
            var settings = npc.SettingsForConversionAndCompilation;

            return settings.Dotnetprofile == "UnityTiny" && !settings.EnableDebugger;
        };
        protected static Func<CompilationRequestConfiguration, bool> IfBigLibIl2Cpp { get; } = settings => !IfTinyLibIl2Cpp(settings);

        public virtual BuiltNativeProgram PostProcessBuiltNativeProgram(BuiltNativeProgram builtNativeProgram, ConversionRequest conv, CompilationRequestConfiguration config)
        {
            // Without usym generation the built program is returned untouched and no action is
            // added.
            if (!config.SettingsForConversionAndCompilation.GenerateUsymFile)
                return builtNativeProgram;

            // the usym file goes into OutputDirectoryForUsym, which UsymtoolHelper takes from the executable's path
            var executablePath = OutputDirectoryForUsym(builtNativeProgram, conv, config).Combine(builtNativeProgram.Path.FileName);
            var generateUsymFile = new UsymtoolHelper(EnvironmentData, config.SettingsForConversionAndCompilation, executablePath, SymbolFileForUsymFrom(builtNativeProgram), conv.Generatedcppdir);
            // The helper's inputs and outputs are handed to the backend, so the action depends on
            // the symbol file and line mapping file and produces the usym file.
            Backend.Current.AddAction(
                "GenerateUsymfile",
                generateUsymFile.Outputs,
                generateUsymFile.Inputs,
                CommandQuoting.ShellQuote(generateUsymFile.Path),
                generateUsymFile.Args);

            return builtNativeProgram.WithDeployables(new[] { new DeployableFile(generateUsymFile.UsymfilePath) });
        }

        /// <summary>
        /// The default throws NotSupportedException, so usym generation fails for any subclass that
        /// does not override this.
        /// </summary>
        protected virtual NPath SymbolFileForUsymFrom(BuiltNativeProgram builtNativeProgram) =>
            throw new NotSupportedException($"{GetType().Name} can not generate a usym file");

        /// <summary>
        /// By default the usym output goes beside the built program, in its own directory.
        /// </summary>
        protected virtual NPath OutputDirectoryForUsym(BuiltNativeProgram builtNativeProgram, ConversionRequest conv, CompilationRequestConfiguration config) => builtNativeProgram.Path.Parent;

        /// <summary>
        /// Default debugger port; subclasses may override it.
        /// </summary>
        public virtual int DebuggerFixedPort => 56000;
    }

    /// <summary>
    /// Collects natively built libraries that are shared between programs; setters are internal so
    /// only this assembly fills them in.
    /// </summary>
    public class ReusableNativePrograms
    {
        public NativeProgram BigLibIL2CPP { get; internal set; }
        public NativeProgram TinyLibIL2CPP { get; internal set; }
        public NativeProgram BoehmGC { get; internal set; }
        public NativeProgram ZLib { get; internal set; }
        public NativeProgram XXHash { get; internal set; }
        public NativeProgram MonoRuntimeDebugger { get; internal set; }
        public NativeProgram MonoEgLibRuntimeDebugger { get; internal set; }

        /// <summary>
        /// The array has a fixed order, and any property left unassigned appears in it as null.
        /// </summary>
        public NativeProgram[] All => new[] { BigLibIL2CPP, TinyLibIL2CPP, BoehmGC, ZLib, XXHash, MonoEgLibRuntimeDebugger, MonoRuntimeDebugger };
    }

    public class ToolchainNotFoundException : Exception
    {
        public ToolchainNotFoundException(string message) : base(message)
        {
        }
    }

    public class UsymtoolHelper
    {
        public NPath LineNumberMappings { get; }
        public NPath UsymfilePath { get; }
        public NPath Path { get; }
        public string[] Args { get; }
        public NPath[] Inputs { get; }
        public NPath[] Outputs { get; }

        public UsymtoolHelper(EnvironmentData environmentData, SettingsForConversionAndCompilation settings, NPath executablePath, NPath symbolFilePath, NPath generatedCppDir)
        {
            // Path is set only when usym generation is enabled, otherwise it stays null while the
            // other properties are still computed. An explicit UsymtoolPath wins; otherwise the
            // host-specific usymtool folder under the deps directory is used, with the host
            // executable suffix.
            if (settings.GenerateUsymFile)
            {
                if (settings.UsymtoolPath != null)
                    Path = settings.UsymtoolPath;
                else
                {
                    var usymtoolPlatformSlug = HostPlatform.Pick("usymtool-linux-x64", "usymtool-mac-x64", "usymtool-win-x64");
                    Path = environmentData.Il2CppDepsDirectory + "/" + usymtoolPlatformSlug + "/usymtool" + HostPlatform.Exe;
                }
            }

            // The line mapping file is read from the Symbols folder of the generated C++
            // directory, and il2cpp.usym is written into the executable's parent directory.
            LineNumberMappings = $"{generatedCppDir}/Symbols/LineNumberMappings.json";
            UsymfilePath = $"{executablePath.Parent}/il2cpp.usym";
            // Each path argument is shell-quoted on its own, and "-lite" is always passed.
            Args = new string[]
            {
                        "-localFile", CommandQuoting.ShellQuote(symbolFilePath),
                        "-usymOutputPath", CommandQuoting.ShellQuote(UsymfilePath),
                        "-csLineMapping", CommandQuoting.ShellQuote(LineNumberMappings),
                        "-lite"
            };
            Inputs = new[] { symbolFilePath, LineNumberMappings };
            Outputs = new[] { UsymfilePath };
        }
    }
}
