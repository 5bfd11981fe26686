using System;
using Mono.Linker;

namespace AlreTro
{
    public readonly struct UnityDependencyInfo : IEquatable<UnityDependencyInfo>
    {
        public static readonly DependencyInfo Todo = new DependencyInfo((DependencyKind)0, null);

        public static DependencyInfo Create(UnityDependencyKind kind)
        {
            return new DependencyInfo((DependencyKind)(-1), new UnityDependencyInfo(kind));
        }

        public static DependencyInfo Create(UnityDependencyKind kind, object source)
        {
            return new DependencyInfo((DependencyKind)(-1), new UnityDependencyInfo(kind, source));
        }

        public UnityDependencyKind Kind { get; }
        public object Source { get; }

        private UnityDependencyInfo(UnityDependencyKind kind, object source = null)
        {
            Kind = kind;
            Source = source;
        }

        /// <summary>
        /// Source is compared by reference, so two equal but distinct source objects make the infos
        /// unequal.
        /// </summary>
        public bool Equals(UnityDependencyInfo other) => Kind == other.Kind && Source == other.Source;

        public override bool Equals(object obj) =>  obj is UnityDependencyInfo unityInfo && Equals(unityInfo);
        
        /// <summary>
        /// Hashes the same pair that Equals compares, so equal values always produce equal hashes.
        /// </summary>
        public override int GetHashCode() => (Kind, Source).GetHashCode();

        public static bool operator ==(UnityDependencyInfo lhs, UnityDependencyInfo rhs) => lhs.Equals(rhs);

        public static bool operator !=(UnityDependencyInfo lhs, UnityDependencyInfo rhs) => !lhs.Equals(rhs);
    }
}
