using System;
using System.Linq;
using Bee.Core;
using Bee.Core.Stevedore;
using Bee.NativeProgramSupport;
using Bee.Toolchain.Emscripten;
using NiceIO;
using Unity.IL2CPP.Api;
using Unity.IL2CPP.Bee.BuildLogic;
using Unity.TinyProfiling;

namespace Unity.IL2CPP.Bee.IL2CPPExeCompileCppBuildProgram
{
    public static class BuildProgram
    {
        const string FinalProgramAlias = "FinalProgram";

        /// <summary>
        /// The current directory and the build context hold for the whole setup and are disposed
        /// when it ends.
        /// </summary>
        public static void Main(string[] args, string currentDirectory)
        {
            using (NPath.SetCurrentDirectory(currentDirectory))
            using (var context = new BuildProgramContext(args, "il2cpp"))
            {
                // The factory has to be set before programs are configured, so their artifacts use
                // the IL2CPP locations.
                ArtifactLocationPolicy.Factory = (program, configuration) => new IL2CPPArtifactLocationPolicy(program, configuration);

                //scan a few more extensions for copying them into the buildstate folder, mirroring them aswell, and use file content hash to track changes
                context.Backend.AddExtensionToBeScannedByHashInsteadOfTimeStamp("winmd", "dll", "pdb", "cpp", "cc", "c", "hpp", "h", "json", "rsp", "xml", "txt");
                // Any change to the input data file invalidates the build graph.
                context.Backend.AddFileSignature(new NPath($"{currentDirectory}/bee-inputdata.json"));
                // Any manifest enforcement error becomes an InvalidOperationException, which
                // aborts setup.
                context.Backend.StevedoreSettings = new StevedoreSettings
                    {
                        EnforceManifest = true,
                        OnManifestEnforcementError =  (e) => throw new InvalidOperationException("Stevedore usage is not supported by this program. " + e.Message)
                    };

                var inputData = context.InputData.Get<Data.IL2CPPExeBuildProgramData>();

                var compilationRequest = inputData.CompilationRequest;
                var conversionRequest = inputData.ConversionRequest;

                // Platform-agnostic logic is used when no platform is given or in old-buildcode
                // mode; otherwise it is looked up by the platform name.
                var platformBuildLogic = string.IsNullOrEmpty(compilationRequest.Platform) || inputData.Mode == Data.Mode.ConvertAndCompileThroughOldBuildcode
                    ? new PlatformAgnosticBuildLogic(inputData.EnvironmentData)
                    : PlatformBuildLogic.GetPlatformBuildLogic(compilationRequest.Platform, inputData.EnvironmentData);

                var buildLogic = new BuildLogic.BuildLogic(inputData.EnvironmentData, platformBuildLogic);

                ConversionResult conversionResult;

                BuildLogic.BuildLogic.ConversionResultNativeProgram conversionResultNativeProgram;

                // Every mode adds to FinalProgramAlias. OnlyConvert and
                // ConvertAndCompileThroughOldBuildcode return here, and the other modes go on to
                // compile.
                switch (inputData.Mode)
                {
                    case Data.Mode.OnlyConvert:
                    case Data.Mode.ConvertAndCompileThroughNativeProgram:
                        conversionResult = buildLogic.SetupConversion(conversionRequest, inputData.SettingsForConversionAndCompilation, null);
                        // One generated file is enough to make the alias pull in the conversion.
                        // In the compile modes the package files are added to the same alias
                        // later.
                        Backend.Current.AddAliasDependency(FinalProgramAlias, conversionResult.GeneratedCpp.Files.First());
                        if (inputData.Mode == Data.Mode.OnlyConvert)
                            return;

                        conversionResultNativeProgram = buildLogic.NativeProgramsForConversionResults(conversionResult, compilationRequest, programName: () => new NPath(compilationRequest.Outputpath).FileNameWithoutExtension);
                        break;
                    case Data.Mode.ConvertAndCompileThroughOldBuildcode:
                        var simpleConversionResultNativeProgram = buildLogic.SetupConversionAndOldCompilation(conversionRequest, compilationRequest, inputData.SettingsForConversionAndCompilation);
                        Backend.Current.AddAliasDependency(FinalProgramAlias, simpleConversionResultNativeProgram);
                        return;
                    case Data.Mode.OnlyCompileThroughNativeProgram:
                        using (TinyProfiler.Section("SetupConversion"))
                        {
                            // The conversion is not set up here; its results are read from the
                            // files of an earlier conversion on disk.
                            conversionResult = ConversionResult.ConversionResultReadFromDisk(conversionRequest.Generatedcppdir, inputData.SettingsForConversionAndCompilation.DataFolder, conversionRequest.SymbolsFolder);
                            conversionResultNativeProgram = buildLogic.NativeProgramsForConversionResults(conversionResult, compilationRequest, programName: () => new NPath(compilationRequest.Outputpath).FileNameWithoutExtension);
                        }
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }

                // Runs the same for every compile mode, before the toolchain is picked.
                platformBuildLogic.ApplySettingsValidForAllPrograms(conversionResultNativeProgram.GeneratedCode);

                // On Microsoft, the unity editor should be built against our old vs 2015 toolchain but the cpp headers should support all ABIs.
                // IL2cpp.exe will set `useDependenciesToolChain` to `true` in order to compile for `v140` and down
                // IL2cpp.exe will set `UNITY_X86_VCACHE_COMPAT` to `true` in order to also compile for ABIs that are newer than `v140`
                var architecture = BeeArchitectures.For(compilationRequest.Architecture);
                var toolChain = compilationRequest.UseDependenciesToolChain
                    ? platformBuildLogic.PinnedToolchainFor(architecture, inputData.EnvironmentData.Il2CppDepsDirectory)
                    : platformBuildLogic.UserAvailableToolchainFor(architecture, compilationRequest.ToolChainPath, compilationRequest.SysrootPath, compilationRequest.TargetIsSimulator);

                // Zero means no port was requested.
                if (compilationRequest.Settings.DebuggerPort == 0) //we don't do this at request-creation time becuase we don't want to bake port numbers into the compilation requests.
                    compilationRequest.Settings.DebuggerPort = platformBuildLogic.DebuggerFixedPort;

                var compilationRequestConfiguration = new CompilationRequestConfiguration(compilationRequest.Settings, toolChain, inputData.SettingsForConversionAndCompilation, lumpRuntime: !compilationRequest.DisableRuntimeLumping);

                var outputpath = new NPath(compilationRequest.Outputpath);

                // Precedence: the toolchain's executable format, then html, then a matching
                // dynamic or static library extension. E.g. "game.html" gets the Emscripten html
                // format unless the toolchain's library format also uses "html".
                NativeProgramFormat format = toolChain.ExecutableFormat;
                if (outputpath.HasExtension("html"))
                    format = new EmscriptenExecutableFormat(toolChain, "html");
                if (toolChain.DynamicLibraryFormat != null && outputpath.HasExtension(toolChain.DynamicLibraryFormat.Extension))
                    format = toolChain.DynamicLibraryFormat;
                else if (toolChain.StaticLibraryFormat != null && outputpath.HasExtension(toolChain.StaticLibraryFormat.Extension))
                    format = toolChain.StaticLibraryFormat;

                // If the file doesn't have an extension, don't rename it. Otherwise we will override the
                // requested name which is probably used by tools like MonoDevelop to find the executable.
                if (format.Extension == string.Empty && outputpath.Extension != string.Empty)
                    conversionResultNativeProgram.GeneratedCode.OutputName.Set(outputpath.FileName);

                // True only when DataFolder equals <Generatedcppdir>/Data exactly, e.g. "out/cpp"
                // with "out/cpp/Data".
                var isUsingItsOwnDataFolder = ((NPath)$"{conversionRequest.Generatedcppdir}/Data").Equals(inputData.SettingsForConversionAndCompilation.DataFolder);

                //build up our app package description, by first taking the generic app package that the buildlogic sets up for us
                AppPackage appPackage = buildLogic.ConfigureAppPackage(
                    new AppPackage
                    {
                        Name = {outputpath.Parent.FileName},
                        NativeEntryPoint =
                        {
                            //the native entrypoint, used to execute the program. we use a callback to get the finalized program
                            (Il2CppAppPackageConfiguration c) =>
                            {
                                using (TinyProfiler.Section("GeneratedCode.SetupSpecificConfiguration"))
                                {
                                    var generatedCodeWithRightLinker = conversionResultNativeProgram.GeneratedCode.SetupSpecificConfiguration(
                                        c.NativeProgramConfiguration,
                                        format,
                                        null);

                                    var postProcessedProgram = platformBuildLogic.PostProcessBuiltNativeProgram(generatedCodeWithRightLinker, conversionRequest, c.CompilationRequestConfiguration);

                                    // Drops every library whose name contains "baselib", at any
                                    // depth of the library dependencies.
                                    if (compilationRequest.DontDeployBaselib)
                                    {
                                        postProcessedProgram = postProcessedProgram.WithoutLibraryDependency(library =>
                                            library.Name.Contains("baselib"));
                                    }

                                    return postProcessedProgram;
                                }
                            }
                        }
                    },
                    conversionResultNativeProgram,
                    isUsingItsOwnDataFolder);

                using (TinyProfiler.Section("AppPackage.Setup"))
                {
                    // Test builds use the toolchain's own package format; all other builds use a
                    // plain folder with the executable.
                    var appPackageFormat = compilationRequest.Settings.BuildPackageForTesting
                        ? toolChain.AppPackageFormat
                        : new FolderWithExecutableAppPackageFormat();

                    //create the BuiltAppPackage object based on the app package description, which allows us to ask for all
                    //the files that the app package will consist of.
                    BuiltAppPackage builtAppPackage = appPackage.Setup(outputpath.Parent.Parent,
                        new Il2CppAppPackageConfiguration(compilationRequestConfiguration, appPackageFormat)
                    );

                    //make the FinalProgram alias mean the app package.
                    Backend.Current.AddAliasDependency(FinalProgramAlias, builtAppPackage.Files.ToArray());
                }
            }
        }
    }
}
