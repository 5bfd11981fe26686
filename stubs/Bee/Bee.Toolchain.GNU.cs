// Stand-in for the Bee build system's Bee.Toolchain.GNU, not rebuilt: the ld-style dynamic linker (driven by the
// compiler) and the ar static linker, written as their command lines, and objcopy's stripping of a binary, recorded
// as an action. Nothing is linked.
using System.Collections.Generic;
using System.Linq;
using Bee.Core;
using Bee.NativeProgramSupport;
using NiceIO;

namespace Bee.Toolchain.GNU
{
    public record LdDynamicLinker : DynamicLinker
    {
        public bool SplitOutStrippedSymbols { get; init; }

        public bool PutDebugSymbolsNextToExecutable { get; init; }

        public bool DisableExecStack { get; init; }

        public string DynamicLibraryLoadPath { get; init; }

        internal override IEnumerable<string> CommandLineFor(NativeProgramFormat format, NPath output, NPath[] objectFiles, PrecompiledLibrary[] libraries)
        {
            if (format is DynamicLibraryFormat)
                yield return "-shared";
            yield return "-o";
            yield return output.InQuotes();
            foreach (var objectFile in objectFiles)
                yield return objectFile.InQuotes();
            foreach (var library in libraries)
                yield return library is SystemLibrary ? $"-l{library.Name}" : library.Path.InQuotes();
            if (ToolChain.Sdk.SysRoot != null)
                yield return $"--sysroot={ToolChain.Sdk.SysRoot.InQuotes()}";
            if (DisableExecStack)
                yield return "-Wl,-z,noexecstack";
            if (DynamicLibraryLoadPath != null)
                yield return $"-Wl,-rpath,{DynamicLibraryLoadPath}";
            foreach (var flag in CustomFlags)
                yield return flag;
        }
    }

    public static class LdDynamicLinkerExtensions
    {
        public static T WithSplitOutStrippedSymbols<T>(this T linker, bool splitOutStrippedSymbols) where T : LdDynamicLinker =>
            (T)((LdDynamicLinker)linker with { SplitOutStrippedSymbols = splitOutStrippedSymbols });

        public static T WithPutDebugSymbolsNextToExecutable<T>(this T linker, bool putDebugSymbolsNextToExecutable) where T : LdDynamicLinker =>
            (T)((LdDynamicLinker)linker with { PutDebugSymbolsNextToExecutable = putDebugSymbolsNextToExecutable });

        public static T WithDisableExecStack<T>(this T linker, bool disableExecStack) where T : LdDynamicLinker =>
            (T)((LdDynamicLinker)linker with { DisableExecStack = disableExecStack });

        public static T WithDynamicLibraryLoadPath<T>(this T linker, string dynamicLibraryLoadPath) where T : LdDynamicLinker =>
            (T)((LdDynamicLinker)linker with { DynamicLibraryLoadPath = dynamicLibraryLoadPath });

        public static SettingsCustomizations<LdDynamicLinker> DynamicLinkerSettingsForLd(this NativeProgram program) => new SettingsCustomizations<LdDynamicLinker>(program);
    }

    public record ArStaticLinker : StaticLinker
    {
        internal override IEnumerable<string> CommandLineFor(NativeProgramFormat format, NPath output, NPath[] objectFiles, PrecompiledLibrary[] libraries) =>
            CustomFlags.Prepend("rcs").Append(output.InQuotes()).Concat(objectFiles.Select(o => o.InQuotes()));
    }

    // a toolchain of ELF binaries: executables without an extension and .so libraries, linked by ld through the
    // compiler, and .a libraries made by ar
    public abstract class ElfToolchain : ToolChain
    {
        protected ElfToolchain(Sdk sdk) : base(sdk)
        {
            ExecutableFormat = new ExecutableFormat(this, "");
            DynamicLibraryFormat = new DynamicLibraryFormat(this, "so");
            StaticLibraryFormat = new StaticLibraryFormat(this, "a");
        }

        public override NativeProgramFormat ExecutableFormat { get; }

        public override NativeProgramFormat DynamicLibraryFormat { get; }

        public override NativeProgramFormat StaticLibraryFormat { get; }

        public override DynamicLinker DynamicLinker => new LdDynamicLinker { ToolChain = this };

        public override StaticLinker StaticLinker => new ArStaticLinker { ToolChain = this };
    }

    public enum StripOptions
    {
        StripDebugSymbols,
        StripAll,
        ExtractOnly
    }

    // objcopy: a copy of a binary without its symbols, or with its debug symbols only
    public static class ObjCopy
    {
        public static string FlagForOptions(StripOptions options) => options switch
        {
            StripOptions.StripDebugSymbols => "--strip-debug",
            StripOptions.StripAll => "--strip-all",
            _ => "--only-keep-debug"
        };

        // runs llvm-objcopy from the bin folder of the toolchain's SDK
        public static NPath Setup(ToolChain toolChain, NPath inputFile, NPath targetFile, StripOptions options)
        {
            Backend.Current.AddAction("ObjCopy", new[] { targetFile }, new[] { inputFile }, toolChain.Sdk.BinPath.Combine($"llvm-objcopy{HostPlatform.Exe}").InQuotes(),
                new[] { FlagForOptions(options), inputFile.InQuotes(), targetFile.InQuotes() });
            return targetFile;
        }
    }
}
