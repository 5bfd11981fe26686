// Stand-in for the Bee build system's Bee.Toolchain.GNU, not rebuilt: the ld-style dynamic linker (driven by the
// compiler) and the ar static linker, written as their command lines. Nothing is linked.
using System.Collections.Generic;
using System.Linq;
using Bee.NativeProgramSupport;
using NiceIO;

namespace Bee.Toolchain.GNU
{
    public record LdDynamicLinker : DynamicLinker
    {
        public bool SplitOutStrippedSymbols { get; init; }

        public bool PutDebugSymbolsNextToExecutable { get; init; }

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
    }

    public record ArStaticLinker : StaticLinker
    {
        internal override IEnumerable<string> CommandLineFor(NativeProgramFormat format, NPath output, NPath[] objectFiles, PrecompiledLibrary[] libraries) =>
            CustomFlags.Prepend("rcs").Append(output.InQuotes()).Concat(objectFiles.Select(o => o.InQuotes()));
    }
}
