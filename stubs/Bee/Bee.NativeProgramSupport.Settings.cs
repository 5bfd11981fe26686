// Stand-in for the Bee build system's compiler and linker settings (Bee.NativeProgramSupport), not rebuilt: plain
// records of the settings that the With... methods change; each toolchain's subclass writes them as the command
// line of its tool.
using System;
using System.Collections.Generic;
using System.Linq;
using NiceIO;

namespace Bee.NativeProgramSupport
{
    public enum OptimizationLevel
    {
        None,
        Medium,
        Speed,
        Full,
        Size
    }

    public enum CppLanguageVersion
    {
        Cpp14
    }

    public enum WarningPolicy
    {
        Default,
        Silent
    }

    public record WarningAndPolicy(string Warning, WarningPolicy Policy);

    public abstract record CLikeCompilerSettings
    {
        internal ToolChain ToolChain { get; init; }

        public OptimizationLevel OptimizationLevel { get; init; }

        public CppLanguageVersion? CppLanguageVersion { get; init; }

        public string[] Defines { get; init; } = Array.Empty<string>();

        public NPath[] IncludeDirectories { get; init; } = Array.Empty<NPath>();

        public WarningAndPolicy[] WarningPolicies { get; init; } = Array.Empty<WarningAndPolicy>();

        public bool WarningsAsErrors { get; init; }

        public string[] CustomFlags { get; init; } = Array.Empty<string>();

        internal bool Exceptions { get; init; }

        internal bool Rtti { get; init; }

        // the source being compiled
        internal NPath Source { get; init; }

        internal abstract IEnumerable<string> CommandLineFor(NPath source, NPath objectFile);

        // the flags that use a source's precompiled header
        internal virtual IEnumerable<string> PchFlagsFor(NPath pch) => pch == null ? Array.Empty<string>() : new[] { "-include", pch.InQuotes() };
    }

    public static class CLikeCompilerSettingsExtensions
    {
        public static T WithOptimizationLevel<T>(this T settings, OptimizationLevel optimizationLevel) where T : CLikeCompilerSettings =>
            (T)((CLikeCompilerSettings)settings with { OptimizationLevel = optimizationLevel });

        public static T WithCppLanguageVersion<T>(this T settings, CppLanguageVersion cppLanguageVersion) where T : CLikeCompilerSettings =>
            (T)((CLikeCompilerSettings)settings with { CppLanguageVersion = cppLanguageVersion });

        public static T WithDefines<T>(this T settings, params string[] defines) where T : CLikeCompilerSettings =>
            (T)((CLikeCompilerSettings)settings with { Defines = settings.Defines.Concat(defines).ToArray() });

        public static T WithIncludeDirectories<T>(this T settings, params NPath[] includeDirectories) where T : CLikeCompilerSettings =>
            (T)((CLikeCompilerSettings)settings with { IncludeDirectories = settings.IncludeDirectories.Concat(includeDirectories).ToArray() });

        public static T WithWarningPolicies<T>(this T settings, WarningAndPolicy[] warningPolicies) where T : CLikeCompilerSettings =>
            (T)((CLikeCompilerSettings)settings with { WarningPolicies = warningPolicies });

        public static T WithWarningsAsErrors<T>(this T settings, bool warningsAsErrors) where T : CLikeCompilerSettings =>
            (T)((CLikeCompilerSettings)settings with { WarningsAsErrors = warningsAsErrors });

        public static T WithCustomFlags<T>(this T settings, params string[] flags) where T : CLikeCompilerSettings =>
            (T)((CLikeCompilerSettings)settings with { CustomFlags = settings.CustomFlags.Concat(flags).ToArray() });

        // a customization of the compiler settings of the given sources only
        public static void Add<T>(this SettingsCustomizations<T> customizations, Func<NativeProgramConfiguration, bool> condition, Func<T, T> customizer, params NPath[] sources) where T : CLikeCompilerSettings =>
            customizations.Add(condition, (_, settings) => sources.Contains(settings.Source) ? customizer(settings) : settings);
    }

    public abstract record ObjectFileLinker
    {
        internal ToolChain ToolChain { get; init; }

        public string[] CustomFlags { get; init; } = Array.Empty<string>();

        internal abstract string ActionName { get; }

        internal abstract NPath Executable { get; }

        internal abstract IEnumerable<string> CommandLineFor(NativeProgramFormat format, NPath output, NPath[] objectFiles, PrecompiledLibrary[] libraries);
    }

    // links executables and dynamic libraries
    public abstract record DynamicLinker : ObjectFileLinker
    {
        internal override string ActionName => "Link";

        internal override NPath Executable => ToolChain.Sdk.DynamicLinkerPath;
    }

    public abstract record StaticLinker : ObjectFileLinker
    {
        internal override string ActionName => "Lib";

        internal override NPath Executable => ToolChain.Sdk.StaticLinkerPath;
    }

    public static class ObjectFileLinkerExtensions
    {
        public static T WithCustomFlags_workaround<T>(this T linker, params string[] flags) where T : ObjectFileLinker =>
            (T)((ObjectFileLinker)linker with { CustomFlags = linker.CustomFlags.Concat(flags).ToArray() });
    }
}
