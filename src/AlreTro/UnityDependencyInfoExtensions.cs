/*
 * Shorthand that turns a UnityDependencyKind, with or without a source, into a linker
 * DependencyInfo.
 */
using Mono.Linker;

namespace AlreTro
{
    public static class UnityDependencyInfoExtensions
    {
        public static DependencyInfo ToInfo(this UnityDependencyKind kind) => UnityDependencyInfo.Create(kind);
        public static DependencyInfo ToInfo(this UnityDependencyKind kind, object source) => UnityDependencyInfo.Create(kind, source);
    }
}
