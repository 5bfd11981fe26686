using System;
using System.Linq;
using Bee.NativeProgramSupport;
using NiceIO;

namespace Unity.IL2CPP.Bee.BuildLogic
{
    /// <summary>
    /// The native programs of the mono runtime debugger that il2cpp links when the debugger is enabled.
    /// Sources made for one platform are left to that platform's build logic.
    /// </summary>
    public class MonoBuildLogic
    {
        /// <summary>
        /// A file is left out when its name contains any of these parts anywhere in it. Platform
        /// logic adds such files back itself, as MsvcBasedPlatformBuildLogic does with
        /// gunicode-win32.c.
        /// </summary>
        static readonly string[] PlatformSpecificNameParts = { "-win32", "-android", "mach-" };

        NPath MonoSourcesDirectory { get; }

        public MonoBuildLogic(NPath il2cppDistributionDirectory)
        {
            MonoSourcesDirectory = il2cppDistributionDirectory.Combine("external/mono/mono");
        }

        public NativeProgram CreateEgLibProgram()
        {
            var program = new NativeProgram("eglib");
            program.Sources.Add(MonoSourcesDirectory.Combine("eglib").Files("*.c").Where(IsForAllPlatforms));
            program.PublicIncludeDirectories.Add(MonoSourcesDirectory.Combine("eglib"));
            return program;
        }

        /// <summary>
        /// The GC library is a function of the configuration, so each configuration can link its
        /// own variant.
        /// </summary>
        public NativeProgram CreateRuntimeDebuggerProgram(Func<CompilationRequestConfiguration, ILibrary> boehmGc, ILibrary egLib)
        {
            var program = new NativeProgram("mono-runtime-debugger");
            program.Sources.Add(MonoSourcesDirectory.Combine("mini/debugger-agent.c"));
            program.Sources.Add(MonoSourcesDirectory.Combine("utils").Files("*.c").Where(IsForAllPlatforms));
            // Both the parent and the mono directory are searched, so headers resolve with or
            // without the leading mono directory in their include path.
            program.IncludeDirectories.Add(MonoSourcesDirectory.Parent, MonoSourcesDirectory);
            program.Defines.Add("RUNTIME_IL2CPP", "IL2CPP_MONO_DEBUGGER=1");
            program.Libraries.Add(boehmGc);
            program.Libraries.Add(egLib);
            return program;
        }

        static bool IsForAllPlatforms(NPath file) => !PlatformSpecificNameParts.Any(file.FileName.Contains);
    }
}
