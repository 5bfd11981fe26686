// Stand-in for the Bee build system's Bee.Toolchain.LLVM, not rebuilt: clang's compiler settings, written as a
// clang command line. No compiler is run.
using System.Collections.Generic;
using System.Linq;
using Bee.NativeProgramSupport;
using NiceIO;

namespace Bee.Toolchain.LLVM
{
    public record ClangCompilerSettings : CLikeCompilerSettings
    {
        internal override IEnumerable<string> CommandLineFor(NPath source, NPath objectFile)
        {
            yield return "-c";
            yield return source.InQuotes();
            yield return "-o";
            yield return objectFile.InQuotes();
            yield return OptimizationLevel switch
            {
                OptimizationLevel.None => "-O0",
                OptimizationLevel.Medium => "-O1",
                _ => "-O2"
            };
            if (CppLanguageVersion != null && !source.HasExtension("c"))
                yield return $"-std={CppLanguageVersion.ToString().ToLowerInvariant().Replace("cpp", "c++")}";
            yield return Exceptions ? "-fexceptions" : "-fno-exceptions";
            yield return Rtti ? "-frtti" : "-fno-rtti";
            if (ToolChain.Sdk.SysRoot != null)
                yield return $"--sysroot={ToolChain.Sdk.SysRoot.InQuotes()}";
            foreach (var define in Defines)
                yield return $"-D{define}";
            foreach (var includeDirectory in IncludeDirectories)
                yield return $"-I{includeDirectory.InQuotes()}";
            foreach (var warning in WarningPolicies.Where(w => w.Policy == WarningPolicy.Silent))
                yield return $"-Wno-{warning.Warning}";
            if (WarningsAsErrors)
                yield return "-Werror";
            foreach (var flag in CustomFlags)
                yield return flag;
        }
    }
}
