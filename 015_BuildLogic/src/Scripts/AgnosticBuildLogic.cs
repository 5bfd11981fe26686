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
    static class ObjectsAsAPI
    {
        public static IEnumerable<NPath> ExtractInputFilesFromAttributesIn(params object[] optionsGraphRoots)
        {
            foreach (var optionsGraph in optionsGraphRoots.Where(o => o != null))
            {
                foreach (var (field, fieldType, value, containingObject) in OptionObjectsGraph.GetValuesFromGraph(optionsGraph))
                {
                    var attribute = field.GetCustomAttribute<IsPathAttribute>();
                    if (attribute == null || value == null)
                        continue;

                    switch (attribute.Kind)
                    {
                        case PathKind.Input:
                            foreach (var path in ExtractPathsFromValue(value, field))
                                yield return path;
                            break;
                        case PathKind.InputDirectory:
                            foreach (var path in ExtractPathsFromValue(value, field))
                            foreach (var psf in path.Files(false))
                                yield return psf;
                            break;
                    }
                }
            }
        }

        static IEnumerable<NPath> ExtractPathsFromValue(object value, MemberInfo field)
        {
            switch (value)
            {
                case IEnumerable<string> multi:
                    foreach (var element in multi)
                        yield return element;
                    yield break;
                case string single:
                    yield return single;
                    yield break;
                default:
                    throw new InvalidOperationException($"Unexpected type {value.GetType()} on field {field.Name}");
            }
        }


        public static (NPath[] input, NPath[] output) ExtractTargetsFromAttributesIn(params object[] optionsGraphRoots)
        {
            var inputs = new List<NPath>();
            var outputs = new List<NPath>();
            foreach (var optionsGraph in optionsGraphRoots)
            {
                foreach (var (field, fieldType, value, containingObject) in OptionObjectsGraph.GetValuesFromGraph(optionsGraph))
                {
                    var attribute = field.GetCustomAttribute<IsPathAttribute>();
                    if (attribute == null || value == null)
                        continue;

                    switch (attribute.Kind)
                    {
                        case PathKind.InputOutputFile:
                            inputs.Add(ExtractPathsFromValue(value, field));
                            break;
                        case PathKind.OutputFile:
                            outputs.Add(ExtractPathsFromValue(value, field));
                            break;
                    }
                }
            }

            return (inputs.ToArray(), outputs.ToArray());
        }
    }

    public abstract class PlatformBuildLogic
    {
        public abstract Platform Platform { get; }
        public abstract void ApplySettingsValidForAllPrograms(NativeProgram program);
        public abstract void ConfigureGeneratedCodeProgram(NativeProgram generatedCodeProgram);
        public abstract void ConfigureReusableNativePrograms(ReusableNativePrograms reusableNativePrograms);
        public abstract WarningAndPolicy[] WarningPoliciesFor(CompilationRequestConfiguration config);

        public abstract ToolChain UserAvailableToolchainFor(Architecture architecture, NPath toolChainPath, NPath sysRootPath = null);

        protected EnvironmentData EnvironmentData { get; }

        public Action<NativeProgram> SetupBaseLib { get; }

        protected PlatformBuildLogic(EnvironmentData environmentData)
        {
            EnvironmentData = environmentData;
            ForMyPlatform = npc => npc.ToolChain.Platform == Platform;
            SetupBaseLib = program => program.Libraries.Add(ForMyPlatform, settings => GetBaseLibLibraries(settings, environmentData));
        }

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
            return BaseLibConfigForProgramConfig(config) + "_" + config.ToolChain.LegacyPlatformIdentifier;
        }

        protected virtual PrecompiledLibrary[] GetBaseLibLibrariesForBaselibDirPath(NPath baseLibDir, NativeProgramConfiguration configuration)
        {
            return new PrecompiledLibrary[]
            {
                new StaticLibrary($"{baseLibDir}/baselib.{configuration.ToolChain.StaticLibraryFormat.Extension}"),
            };
        }

        protected string BaseLibConfigForProgramConfig(NativeProgramConfiguration config)
        {
            return config.Config == CodeGen.Debug ? "debug" : "release";
        }

        public Func<CompilationRequestConfiguration, bool> ForMyPlatform { get; }

        // here be convenience accessors

        protected NPath Il2CppDistributionDirectory => EnvironmentData.Il2CppDistributionDirectory;
        protected NPath MonoSourcesDirectory => $"{Il2CppDistributionDirectory}/{EnvironmentData.MonoSourcesDirectory}";

        protected NPath BigLibIl2CppDirectory => $"{Il2CppDistributionDirectory}/{EnvironmentData.BigLibIl2CppDirectory}";
        protected NPath TinyLibIl2CppDirectory => $"{Il2CppDistributionDirectory}/{EnvironmentData.TinyLibIl2CppDirectory}";
        protected NPath BdwgcDirectory => $"{Il2CppDistributionDirectory}/{EnvironmentData.BdwgcDirectory}";

        protected static Func<CompilationRequestConfiguration, bool> IfTinyLibIl2Cpp { get; } = npc =>
        {
            var settings = npc.SettingsForConversionAndCompilation;

            return settings.Dotnetprofile == "UnityTiny" && !settings.EnableDebugger;
        };
        protected static Func<CompilationRequestConfiguration, bool> IfBigLibIl2Cpp { get; } = settings => !IfTinyLibIl2Cpp(settings);

        public virtual BuiltNativeProgram PostProcessBuiltNativeProgram(BuiltNativeProgram builtNativeProgram, ConversionRequest conv, CompilationRequestConfiguration config)
        {
            return builtNativeProgram;
        }

        public virtual int DebuggerFixedPort => 56000;
    }

    public class ReusableNativePrograms
    {
        public NativeProgram BigLibIL2CPP { get; internal set; }
        public NativeProgram TinyLibIL2CPP { get; internal set; }
        public NativeProgram BoehmGC { get; internal set; }
        public NativeProgram ZLib { get; internal set; }
        public NativeProgram XXHash { get; internal set; }
        public NativeProgram MonoRuntimeDebugger { get; internal set; }
        public NativeProgram MonoEgLibRuntimeDebugger { get; internal set; }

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

            LineNumberMappings = $"{generatedCppDir}/Symbols/LineNumberMappings.json";
            UsymfilePath = $"{executablePath.Parent}/il2cpp.usym";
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
