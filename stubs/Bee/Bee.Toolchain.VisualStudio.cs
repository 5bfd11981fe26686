// Stand-in for the Bee build system's Bee.Toolchain.VisualStudio, not rebuilt: the Windows 10 SDK and its locator,
// the Visual Studio SDKs and toolchains (an MSVC installation with a Windows 10 SDK), MSVC's compiler (cl.exe) and
// linker (link.exe, lib.exe) settings written as their command lines, and the DLLs that MSVC links. No compiler or
// linker is run.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Bee.Core;
using Bee.NativeProgramSupport;
using Bee.Toolchain.VisualStudio.MsvcVersions;
using NiceIO;

namespace Bee.Toolchain.VisualStudio
{
    public enum DebugInformationFormat
    {
        None
    }

    public enum ExceptionSettings
    {
        Cpp
    }

    public enum IteratorDebugging
    {
        Disabled
    }

    public enum IncrementalLinkingMode
    {
        NoIncrementalLinking
    }

    public enum SubSystemType
    {
        Console,
        Windows,
        WindowsCui
    }

    public enum LinkerDebugMode
    {
        FullDebug
    }

    // a Windows 10 (or newer) SDK: the Windows Kits folder holding Include/<version> and Lib/<version>
    public class Windows10Sdk
    {
        public Windows10Sdk(Version version, NPath path)
        {
            Version = version;
            Path = path;
        }

        public static Windows10SdkLocator Locator { get; } = new Windows10SdkLocator();

        public Version Version { get; }

        public NPath Path { get; }

        internal NPath IncludeDirectory => Path.Combine("Include", Version.ToString());

        internal NPath LibDirectory => Path.Combine("Lib", Version.ToString());
    }

    // finds the SDKs in the Windows Kits folder that WindowsSdkDir names (the registry's InstallationFolder, as a
    // developer prompt sets it); the one that WindowsSDKVersion names is the user's
    public class Windows10SdkLocator
    {
        public IEnumerable<Windows10Sdk> SystemInstalledSdks
        {
            get
            {
                var kits = Environment.GetEnvironmentVariable("WindowsSdkDir");
                if (string.IsNullOrEmpty(kits) || !new NPath(kits).Combine("Include").DirectoryExists())
                    return Array.Empty<Windows10Sdk>();
                return Directory.GetDirectories(new NPath(kits).Combine("Include").MakeAbsolute())
                    .Select(d => Version.TryParse(Path.GetFileName(d), out var version) && version.Major >= 10 ? new Windows10Sdk(version, kits) : null)
                    .Where(s => s != null)
                    .OrderByDescending(s => s.Version)
                    .ToArray();
            }
        }

        public Windows10Sdk UserDefault =>
            SystemInstalledSdks.FirstOrDefault(s => s.Version.ToString() == Environment.GetEnvironmentVariable("WindowsSDKVersion")?.TrimEnd('\\', '/'));
    }

    public abstract class VisualStudioSdk : Sdk
    {
        protected VisualStudioSdk(MsvcInstallation msvc, Windows10Sdk windows10Sdk, Architecture architecture) : base(architecture)
        {
            Msvc = msvc;
            Windows10Sdk = windows10Sdk;
        }

        public MsvcInstallation Msvc { get; }

        public Windows10Sdk Windows10Sdk { get; }

        public override Version Version => Msvc.Version;

        public int SdkBuildVersion => Windows10Sdk.Version.Build;

        public override NPath Path => Msvc.Path;

        public override NPath BinPath => Msvc.BinPathFor(Architecture);

        public override NPath CppCompilerPath => BinPath.Combine("cl.exe");

        public override NPath DynamicLinkerPath => BinPath.Combine("link.exe");

        public override NPath StaticLinkerPath => BinPath.Combine("lib.exe");

        internal NPath[] IncludeDirectories =>
            new[] { "ucrt", "um", "shared", "winrt" }.Select(d => Windows10Sdk.IncludeDirectory.Combine(d)).Prepend(Msvc.ToolsDirectory.Combine("include")).ToArray();

        internal NPath[] LibraryDirectories =>
            new[] { "ucrt", "um" }.Select(d => Windows10Sdk.LibDirectory.Combine(d, Architecture.Name)).Prepend(Msvc.ToolsDirectory.Combine("lib", Architecture.Name)).ToArray();
    }

    public abstract class VisualStudioToolchain : ToolChain
    {
        protected VisualStudioToolchain(VisualStudioSdk sdk) : base(sdk)
        {
            ExecutableFormat = new ExecutableFormat(this, "exe");
            DynamicLibraryFormat = new MsvcDynamicLibraryFormat(this);
            StaticLibraryFormat = new StaticLibraryFormat(this, "lib");
        }

        public override NativeProgramFormat ExecutableFormat { get; }

        public override NativeProgramFormat DynamicLibraryFormat { get; }

        public override NativeProgramFormat StaticLibraryFormat { get; }

        public override string ObjectFileExtension => "obj";

        public override CLikeCompilerSettings CppCompilerSettings => new MsvcCompilerSettings { ToolChain = this };

        public override DynamicLinker DynamicLinker => new MsvcDynamicLinker { ToolChain = this };

        public override StaticLinker StaticLinker => new MsvcStaticLinker { ToolChain = this };
    }

    // link.exe writes the import library beside the DLL
    class MsvcDynamicLibraryFormat : DynamicLibraryFormat
    {
        public MsvcDynamicLibraryFormat(ToolChain toolChain) : base(toolChain, "dll")
        {
        }

        internal override BuiltNativeProgram BuiltProgramFor(NPath path) => new MsvcDynamicLibrary(path, importLibrary: new StaticLibrary(path.ChangeExtension("lib")));
    }

    public record MsvcDynamicLibrary : DynamicLibrary
    {
        public MsvcDynamicLibrary(NPath path, NPath symbolFile = null, StaticLibrary importLibrary = null) : base(path)
        {
            Symbols = symbolFile == null ? null : new DeployableFile(symbolFile);
            ImportLibrary = importLibrary;
        }

        // what a program that uses the DLL links against
        public StaticLibrary ImportLibrary { get; init; }

        // further files deployed beside the DLL
        public DeployablesCollection<IDeployable> SupportFiles { get; init; } = new DeployablesCollection<IDeployable>();

        public override IEnumerable<(NPath File, NPath Destination)> FilesToDeploy => base.FilesToDeploy.Concat(SupportFiles.SelectMany(d => d.FilesToDeploy));
    }

    public record MsvcCompilerSettings : CLikeCompilerSettings
    {
        public DebugInformationFormat? DebugInformationFormat { get; init; }

        public ExceptionSettings? ExceptionSettings { get; init; }

        public bool Unicode { get; init; }

        public IteratorDebugging? IteratorDebugging { get; init; }

        public bool AdditionalSecurityChecks { get; init; }

        public MsvcCompilerSettings WithDebugInformationFormat(DebugInformationFormat debugInformationFormat) => this with { DebugInformationFormat = debugInformationFormat };

        public MsvcCompilerSettings WithExceptionSettings(ExceptionSettings exceptionSettings) => this with { ExceptionSettings = exceptionSettings };

        public MsvcCompilerSettings WithUnicode(bool unicode) => this with { Unicode = unicode };

        public MsvcCompilerSettings WithIteratorDebugging(IteratorDebugging iteratorDebugging) => this with { IteratorDebugging = iteratorDebugging };

        public MsvcCompilerSettings WithAdditionalSecurityChecks(bool additionalSecurityChecks) => this with { AdditionalSecurityChecks = additionalSecurityChecks };

        internal override IEnumerable<string> CommandLineFor(NPath source, NPath objectFile)
        {
            yield return "/nologo";
            yield return "/c";
            yield return source.InQuotes();
            yield return $"/Fo{objectFile.InQuotes()}";
            yield return OptimizationLevel switch
            {
                OptimizationLevel.None => "/Od",
                OptimizationLevel.Medium => "/O1",
                _ => "/O2"
            };
            if (Exceptions && ExceptionSettings == VisualStudio.ExceptionSettings.Cpp)
                yield return "/EHsc";
            yield return Rtti ? "/GR" : "/GR-";
            if (DebugInformationFormat != VisualStudio.DebugInformationFormat.None)
                yield return "/Z7";
            if (AdditionalSecurityChecks)
                yield return "/sdl";
            if (Unicode)
                yield return "/DUNICODE /D_UNICODE";
            if (IteratorDebugging == VisualStudio.IteratorDebugging.Disabled)
                yield return "/D_ITERATOR_DEBUG_LEVEL=0";
            foreach (var define in Defines)
                yield return $"/D{define}";
            foreach (var includeDirectory in IncludeDirectories.Concat(((VisualStudioSdk)ToolChain.Sdk).IncludeDirectories))
                yield return $"/I{includeDirectory.InQuotes()}";
            foreach (var warning in WarningPolicies.Where(w => w.Policy == WarningPolicy.Silent))
                yield return $"/wd{warning.Warning}";
            if (WarningsAsErrors)
                yield return "/WX";
            foreach (var flag in CustomFlags)
                yield return flag;
        }

        internal override IEnumerable<string> PchFlagsFor(NPath pch) => pch == null ? Array.Empty<string>() : new[] { $"/FI{pch.InQuotes()}", $"/Yu{pch.InQuotes()}" };
    }

    public record MsvcDynamicLinker : DynamicLinker
    {
        public string EntryPoint { get; init; }

        public bool StrippedSymbolsFile { get; init; } = true;

        public IncrementalLinkingMode? IncrementalLinking { get; init; }

        public string[] NoDefaultLibs { get; init; } = Array.Empty<string>();

        public SubSystemType? SubSystemType { get; init; }

        public LinkerDebugMode? DebugMode { get; init; }

        public MsvcDynamicLinker WithEntryPoint(string entryPoint) => this with { EntryPoint = entryPoint };

        public MsvcDynamicLinker WithStrippedSymbolsFile(bool strippedSymbolsFile) => this with { StrippedSymbolsFile = strippedSymbolsFile };

        public MsvcDynamicLinker WithIncrementalLinking(IncrementalLinkingMode incrementalLinking) => this with { IncrementalLinking = incrementalLinking };

        public MsvcDynamicLinker WithNoDefaultLibs(params string[] libraries) => this with { NoDefaultLibs = NoDefaultLibs.Concat(libraries).ToArray() };

        public MsvcDynamicLinker WithSubSystemType(SubSystemType subSystemType) => this with { SubSystemType = subSystemType };

        public MsvcDynamicLinker WithDebugMode(LinkerDebugMode debugMode) => this with { DebugMode = debugMode };

        internal override IEnumerable<string> CommandLineFor(NativeProgramFormat format, NPath output, NPath[] objectFiles, PrecompiledLibrary[] libraries)
        {
            yield return "/nologo";
            yield return $"/OUT:{output.InQuotes()}";
            if (format is DynamicLibraryFormat)
                yield return $"/DLL /IMPLIB:{output.ChangeExtension("lib").InQuotes()}";
            yield return DebugMode == LinkerDebugMode.FullDebug ? "/DEBUG:FULL" : "/DEBUG";
            yield return $"/PDB:{output.ChangeExtension("pdb").InQuotes()}";
            if (StrippedSymbolsFile)
                yield return $"/PDBSTRIPPED:{output.ChangeExtension("stripped.pdb").InQuotes()}";
            if (EntryPoint != null)
                yield return $"/ENTRY:{EntryPoint}";
            if (SubSystemType != null)
                yield return SubSystemType == VisualStudio.SubSystemType.Windows ? "/SUBSYSTEM:WINDOWS" : "/SUBSYSTEM:CONSOLE";
            if (IncrementalLinking == IncrementalLinkingMode.NoIncrementalLinking)
                yield return "/INCREMENTAL:NO";
            foreach (var library in NoDefaultLibs)
                yield return $"/NODEFAULTLIB:{library}";
            foreach (var libraryDirectory in ((VisualStudioSdk)ToolChain.Sdk).LibraryDirectories)
                yield return $"/LIBPATH:{libraryDirectory.InQuotes()}";
            foreach (var objectFile in objectFiles)
                yield return objectFile.InQuotes();
            // a DLL is linked through its import library
            foreach (var library in libraries.Select(l => l is MsvcDynamicLibrary dll ? dll.ImportLibrary : l).Where(l => l != null))
                yield return library is SystemLibrary ? library.Name : library.Path.InQuotes();
            foreach (var flag in CustomFlags)
                yield return flag;
        }
    }

    public record MsvcStaticLinker : StaticLinker
    {
        internal override IEnumerable<string> CommandLineFor(NativeProgramFormat format, NPath output, NPath[] objectFiles, PrecompiledLibrary[] libraries) =>
            CustomFlags.Prepend($"/OUT:{output.InQuotes()}").Prepend("/nologo").Concat(objectFiles.Select(o => o.InQuotes()));
    }

    public static class MsvcNativeProgramExtensions
    {
        public static SettingsCustomizations<MsvcCompilerSettings> CompilerSettingsForMsvc(this NativeProgram program) => new SettingsCustomizations<MsvcCompilerSettings>(program);

        public static SettingsCustomizations<MsvcDynamicLinker> DynamicLinkerSettingsForMsvc(this NativeProgram program) => new SettingsCustomizations<MsvcDynamicLinker>(program);
    }
}
