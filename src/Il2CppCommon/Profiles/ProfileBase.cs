/*
 * Base for all profiles: subclasses give the name, root path and path flags, and the defaults
 * derive a "Facades" folder under the root, availability from the root's existence, and the
 * directories to search. Equality is by runtime type only, so two instances of the same class are
 * equal. This lets the fresh instances made by Profile's type-based lookups compare equal to the
 * cached ones.
 */
using System.Collections.Generic;
using NiceIO;

namespace Unity.IL2CPP.Common.Profiles
{
    public abstract class ProfileBase
    {
        public abstract string Name { get; }
        public abstract NPath ProfilePath { get; }
        public abstract bool HasProfilePath { get; }
        public abstract bool HasFacadesPath { get; }

        public virtual bool IsProfileForNewMono
        {
            get { return true; }
        }

        /// <summary>
        /// Only consulted when HasFacadesPath is true, as in SearchDirectories.
        /// </summary>
        public virtual NPath FacadesPath
        {
            get { return ProfilePath.Combine("Facades"); }
        }

        public virtual MonoInstallationBase MonoInstall
        {
            get { return Unity.IL2CPP.Common.MonoInstall.BleedingEdge; }
        }

        public virtual bool Available
        {
            get { return ProfilePath.Exists(); }
        }

        /// <summary>
        /// Lazily yields the profile path, then the facades path; FindAssemblyInSearchDirectories
        /// relies on this order.
        /// </summary>
        public virtual IEnumerable<NPath> SearchDirectories
        {
            get
            {
                if (HasProfilePath)
                    yield return ProfilePath;

                if (HasFacadesPath)
                    yield return FacadesPath;
            }
        }

        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// Equal when the types match, regardless of state; GetHashCode hashes the same type so
        /// equal profiles hash alike.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            return GetType() == obj.GetType();
        }

        public override int GetHashCode()
        {
            return GetType().GetHashCode();
        }

        public static bool operator ==(ProfileBase left, ProfileBase right)
        {
            // Casting to object avoids calling this operator recursively; two nulls are equal, one
            // null is not.
            if ((object)left == null || (object)right == null)
                return (object)left == (object)right;

            return left.GetType() == right.GetType();
        }

        public static bool operator !=(ProfileBase left, ProfileBase right)
        {
            return !(left == right);
        }

        public virtual IEnumerable<NPath> AdditionalSystemDllDependencies
        {
            get { yield return ProfilePath.Combine("Mono.Security.dll"); }
        }

        public virtual IEnumerable<NPath> AdditionalSystemCoreDllDependencies
        {
            get { yield return ProfilePath.Combine("Mono.Posix.dll"); }
        }
    }
}
