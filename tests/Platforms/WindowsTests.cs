using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Unity.IL2CPP.Bee.BuildLogic;
using Xunit;

namespace Tests
{
    /// <summary>
    /// This is the same collection as the other platform tests, because the constructor sets
    /// VS170COMNTOOLS and WindowsSdkDir for the whole process.
    /// </summary>
    [Collection(nameof(BuildProgramWorkspace))]
    public sealed class WindowsTests : IDisposable
    {
        /// <summary>
        /// This path is relative to the workspace root. Command lines show it as a full path,
        /// unlike the pinned compiler's ../ path.
        /// </summary>
        const string UserCompiler = "vs/VC/Tools/MSVC/14.38.33130/bin/Hostx64/x64/cl.exe";
        const string PinnedCompiler = "../il2cpp_deps/vs2019-toolchain/VC/Tools/MSVC/14.28.29333/bin/Hostx64/x64/cl.exe";

        readonly BuildProgramWorkspace _workspace = new BuildProgramWorkspace();

        // a Visual Studio 2022 installation with x64 compilers and a Windows 10 SDK, found as a developer's machine
        // names them in its environment
        public WindowsTests()
        {
            // Each of these files is needed for the user toolchain to be found, and the failure
            // test deletes them one at a time.
            foreach (var file in new[] { "vs/Common7/Tools/VsDevCmd.bat", UserCompiler, "kits/10/Include/10.0.22621.0/um/Windows.h", "il2cpp/Unity.IL2CPP.WinRT/il2cpp-winrt.h" })
                _workspace.Write(file, "");
            // Both the DLL and its import library are written, because the import library is
            // linked and the DLL is deployed beside the output.
            foreach (var platform in new[] { "windows_x64", "universalwindows_x64" })
            {
                _workspace.Write($"il2cpp/build/baselib/release_{platform}/baselib.dll", "");
                _workspace.Write($"il2cpp/build/baselib/release_{platform}/baselib.dll.lib", "");
            }
            Environment.SetEnvironmentVariable("VS170COMNTOOLS", Path.Combine(_workspace.Root, "vs/Common7/Tools"));
            Environment.SetEnvironmentVariable("WindowsSdkDir", Path.Combine(_workspace.Root, "kits/10"));
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("VS170COMNTOOLS", null);
            Environment.SetEnvironmentVariable("WindowsSdkDir", null);
            _workspace.Dispose();
        }

        static JsonObject Input(string platform, bool pinnedToolchain, string outputPath = "out/Game/Game.exe")
        {
            var input = BuildProgramWorkspace.Input("ConvertAndCompileThroughNativeProgram");
            input["CompilationRequest"]["Platform"] = platform;
            input["CompilationRequest"]["Outputpath"] = outputPath;
            input["CompilationRequest"]["UseDependenciesToolChain"] = pinnedToolchain;
            // "out/Game/Game.exe" gives "exe" and "out/Game/GameAssembly.dll" gives "dll". A path
            // with no extension gives "".
            input["CompilationRequest"]["Settings"]["OutputFileExtension"] = Path.GetExtension(outputPath).TrimStart('.');
            return input;
        }

        [Theory]
        [InlineData(false, "22621")]
        [InlineData(true, "19041")]
        public void WindowsDesktopX64_CompilesWithMsvcSettingsLinksSystemLibrariesAndDeploysBaselib(bool pinnedToolchain, string sdkBuildVersion)
        {
            var graph = _workspace.Run(Input("WindowsDesktop", pinnedToolchain));

            var compiler = pinnedToolchain ? PinnedCompiler : Path.Combine(_workspace.Root, UserCompiler);
            var generatedCode = graph.All("C_Windows_x64").Single(c => c.Inputs.Last() == "../generated/Game.cpp").CommandLine;
            Assert.StartsWith($"\"{compiler}\" /nologo /c \"../generated/Game.cpp\"", generatedCode);
            Assert.Contains($" /DWINDOWS_SDK_BUILD_VERSION={sdkBuildVersion} /DWIN32 /DNOMINMAX /D_CRT_SECURE_NO_WARNINGS ", generatedCode);
            Assert.Contains(" /wd4102 /wd4800 /wd4056 ", generatedCode);

            // The deployed DLL is a copy, so the link is the node producing its single input.
            var libIl2Cpp = graph.Producing(graph.Producing("out/Game/il2cpp.dll").Inputs.Single()).CommandLine;
            Assert.Contains(" kernel32.lib user32.lib advapi32.lib ole32.lib oleaut32.lib Shell32.lib Crypt32.lib psapi.lib version.lib MsWSock.lib ws2_32.lib Iphlpapi.lib Dbghelp.lib \"../il2cpp/build/baselib/release_windows_x64/baselib.dll.lib\"", libIl2Cpp);
            var executable = graph.Producing(graph.Producing("out/Game/Game.exe").Inputs.Single()).CommandLine;
            Assert.Contains(" /ENTRY:wWinMainCRTStartup /SUBSYSTEM:WINDOWS /INCREMENTAL:NO /NODEFAULTLIB:uuid.lib ", executable);
            Assert.Equal("../il2cpp/build/baselib/release_windows_x64/baselib.dll", graph.Producing("out/Game/baselib.dll").Inputs.Single());
        }

        [Fact]
        public void UniversalWindowsX64_LinksItsLibrariesAndDeploysTheAppXManifest()
        {
            var graph = _workspace.Run(Input("UniversalWindows", pinnedToolchain: false));

            var libIl2Cpp = graph.Producing(graph.Producing("out/Game/il2cpp.dll").Inputs.Single()).CommandLine;
            Assert.Contains(" Crypt32.lib Iphlpapi.lib Shcore.lib \"../il2cpp/build/baselib/release_universalwindows_x64/baselib.dll.lib\"", libIl2Cpp);
            var executable = graph.Producing(graph.Producing("out/Game/Game.exe").Inputs.Single()).CommandLine;
            Assert.Contains(" /SUBSYSTEM:CONSOLE ", executable);
            var manifest = graph.Producing("out/Game/AppxManifest.xml").Inputs.Single();
            // The manifest input is a file under the input directory, loaded here to check its
            // Application entry.
            var application = System.Xml.Linq.XDocument.Load(Path.Combine(_workspace.InputDirectory, manifest)).Descendants().Single(e => e.Name.LocalName == "Application");
            Assert.Equal("Game.exe", (string)application.Attribute("Executable"));
            Assert.Contains("out/Game/baselib.dll", graph.Aliases["FinalProgram"]);
        }

        [Fact]
        public void UniversalWindows_DynamicLibrary_DeploysItsImportLibrary()
        {
            // A .dll output is linked with /DLL, deploys its import library and gets no
            // AppxManifest.
            var graph = _workspace.Run(Input("UniversalWindows", pinnedToolchain: true, outputPath: "out/Game/GameAssembly.dll"));

            var link = graph.Producing(graph.Producing("out/Game/GameAssembly.dll").Inputs.Single());
            Assert.Contains(" /DLL /IMPLIB:", link.CommandLine);
            Assert.Contains(" /SUBSYSTEM:CONSOLE ", link.CommandLine);
            // The import library path is the linked DLL's path with .dll swapped for .lib.
            Assert.Equal(link.Outputs.Single().Replace(".dll", ".lib"), graph.Producing("out/Game/GameAssembly.lib").Inputs.Single());
            Assert.DoesNotContain("out/Game/AppxManifest.xml", graph.Aliases["FinalProgram"]);
        }

        [Theory]
        [InlineData("WindowsDesktop", "vs", "Unable to detect any compatible Visual Studio installation!\n\n")]
        [InlineData("WindowsDesktop", "vs/VC", " * Found Visual Studio 2022 installation without C++ tool components\n")]
        [InlineData("UniversalWindows", UserCompiler, " * Found Visual Studio 2022 installation without support for architecture x64\n")]
        [InlineData("UniversalWindows", "kits", "Windows 10 (or newer) SDK is not installed.")]
        public void UserToolchain_FailsWithTheSystemRequirements_WhenVisualStudioOrTheWindows10SdkIsMissing(string platform, string missing, string message)
        {
            // Each row removes one part: all of vs, its VC folder, only the x64 cl.exe, or the SDK
            // kits.
            if (File.Exists(Path.Combine(_workspace.Root, missing)))
                File.Delete(Path.Combine(_workspace.Root, missing));
            else
                Directory.Delete(Path.Combine(_workspace.Root, missing), true);

            // Assert.Throws requires this exact type, not a subclass.
            var exception = Assert.Throws<ToolchainNotFoundException>(() => _workspace.Run(Input(platform, pinnedToolchain: false)));

            // Every such message starts with this text, whichever part is missing.
            Assert.StartsWith($"IL2CPP C++ code builder is unable to build C++ code. In order to build C++ code for ", exception.Message);
            Assert.Contains(message, exception.Message);
        }
    }
}
