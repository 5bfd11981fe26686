// Stand-in for the Bee build system's toolchains, SDKs and output formats (Bee.NativeProgramSupport), not rebuilt.
// A toolchain names its tools (from its SDK) and gives the compiler and linker settings it starts from.
using System;
using Bee.Core;
using NiceIO;

namespace Bee.NativeProgramSupport
{
    public abstract class Sdk
    {
        protected Sdk(Architecture architecture) => Architecture = architecture;

        public Architecture Architecture { get; }

        public virtual Version Version => null;

        public abstract Platform Platform { get; }

        public abstract NPath Path { get; }

        public virtual NPath BinPath => Path.Combine("bin");

        public virtual NPath SysRoot => null;

        public virtual bool TargetsSimulator => false;

        public abstract NPath CppCompilerPath { get; }

        public abstract NPath StaticLinkerPath { get; }

        public abstract NPath DynamicLinkerPath { get; }
    }

    public abstract class ToolChain
    {
        protected ToolChain(Sdk sdk) => Sdk = sdk;

        public static ToolChainStore Store { get; } = new ToolChainStore();

        public Sdk Sdk { get; }

        public virtual Platform Platform => Sdk.Platform;

        public virtual Architecture Architecture => Sdk.Architecture;

        public abstract NativeProgramFormat ExecutableFormat { get; }

        public abstract NativeProgramFormat DynamicLibraryFormat { get; }

        public abstract NativeProgramFormat StaticLibraryFormat { get; }

        public virtual AppPackageFormat AppPackageFormat => new FolderWithExecutableAppPackageFormat();

        public virtual bool EnablingExceptionsRequiresRTTI => false;

        public virtual string LegacyPlatformIdentifier => $"{Platform.Name}_{Architecture.Name}".ToLowerInvariant();

        public virtual string ActionName => $"{Platform.Name}_{Architecture.Name}";

        public virtual string ObjectFileExtension => "o";

        public abstract CLikeCompilerSettings CppCompilerSettings { get; }

        public abstract DynamicLinker DynamicLinker { get; }

        public abstract StaticLinker StaticLinker { get; }
    }

    // the toolchains that Bee can download; each toolchain's namespace adds its own
    public class ToolChainStore
    {
    }

    public abstract class NativeProgramFormat
    {
        protected NativeProgramFormat(ToolChain toolChain, string extension)
        {
            ToolChain = toolChain;
            Extension = extension;
        }

        protected ToolChain ToolChain { get; }

        public string Extension { get; }

        internal abstract ObjectFileLinker Linker { get; }

        internal abstract BuiltNativeProgram BuiltProgramFor(NPath path);

        internal string FileNameFor(string name) => Extension == string.Empty ? name : $"{name}.{Extension}";
    }

    public class ExecutableFormat : NativeProgramFormat
    {
        public ExecutableFormat(ToolChain toolChain, string extension) : base(toolChain, extension)
        {
        }

        internal override ObjectFileLinker Linker => ToolChain.DynamicLinker;

        internal override BuiltNativeProgram BuiltProgramFor(NPath path) => new Executable(path);
    }

    public class DynamicLibraryFormat : NativeProgramFormat
    {
        public DynamicLibraryFormat(ToolChain toolChain, string extension) : base(toolChain, extension)
        {
        }

        internal override ObjectFileLinker Linker => ToolChain.DynamicLinker;

        internal override BuiltNativeProgram BuiltProgramFor(NPath path) => new DynamicLibrary(path);
    }

    public class StaticLibraryFormat : NativeProgramFormat
    {
        public StaticLibraryFormat(ToolChain toolChain, string extension) : base(toolChain, extension)
        {
        }

        internal override ObjectFileLinker Linker => ToolChain.StaticLinker;

        internal override BuiltNativeProgram BuiltProgramFor(NPath path) => new StaticLibrary(path);
    }
}
