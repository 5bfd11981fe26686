// Stand-in for the Bee build system's Bee.Toolchain.LLVM, not rebuilt: clang's compiler settings (with its
// sanitizers, bitcode and link time optimization), written as a clang command line. No compiler is run.
using System;
using System.Collections.Generic;
using System.Linq;
using Bee.NativeProgramSupport;
using NiceIO;

namespace Bee.Toolchain.LLVM
{
    [Flags]
    public enum Sanitizer
    {
        Address = 1,
        Undefined = 2,
        Thread = 4
    }

    public record ClangCompilerSettings : CLikeCompilerSettings
    {
        public Sanitizer Sanitizers { get; init; }

        public bool SanitizerAbortOnFirstError { get; init; }

        public bool EmbedBitcode { get; init; }

        public bool LinkTimeOptimization { get; init; }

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
                OptimizationLevel.Full => "-O3",
                OptimizationLevel.Size => "-Os",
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
            if (Sanitizers != 0)
                yield return $"-fsanitize={Sanitizers.ToString().ToLowerInvariant().Replace(", ", ",")}";
            if (Sanitizers != 0 && SanitizerAbortOnFirstError)
                yield return "-fno-sanitize-recover=all";
            if (EmbedBitcode)
                yield return "-fembed-bitcode";
            if (LinkTimeOptimization)
                yield return "-flto";
            foreach (var flag in CustomFlags)
                yield return flag;
        }
    }

    public static class ClangCompilerSettingsExtensions
    {
        public static T WithSanitizers<T>(this T settings, Sanitizer sanitizers) where T : ClangCompilerSettings =>
            (T)((ClangCompilerSettings)settings with { Sanitizers = settings.Sanitizers | sanitizers });

        public static T WithSanitizerAbortOnFirstError<T>(this T settings, bool abortOnFirstError) where T : ClangCompilerSettings =>
            (T)((ClangCompilerSettings)settings with { SanitizerAbortOnFirstError = abortOnFirstError });

        public static T WithEmbedBitcode<T>(this T settings, bool embedBitcode) where T : ClangCompilerSettings =>
            (T)((ClangCompilerSettings)settings with { EmbedBitcode = embedBitcode });

        public static T WithLinkTimeOptimization<T>(this T settings, bool linkTimeOptimization) where T : ClangCompilerSettings =>
            (T)((ClangCompilerSettings)settings with { LinkTimeOptimization = linkTimeOptimization });

        public static SettingsCustomizations<ClangCompilerSettings> CompilerSettingsForClang(this NativeProgram program) => new SettingsCustomizations<ClangCompilerSettings>(program);
    }
}
