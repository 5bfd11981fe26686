/*
 * Finds the Unity source root once. It uses the IL2CPP_UNITY_ROOT environment variable when that
 * is set and non-empty. Otherwise it calls ParentContaining("build.pl") on the parent of
 * Il2CppRoot. Available means a root was found.
 */
using System;
using NiceIO;

namespace Unity.IL2CPP.Common
{
    public static class UnitySourceCode
    {
        public static class Paths
        {
            private static readonly NPath _unityRoot;

            static Paths()
            {
                var env = Environment.GetEnvironmentVariable("IL2CPP_UNITY_ROOT");

                if (!String.IsNullOrEmpty(env))
                {
                    _unityRoot = env.ToNPath();
                    return;
                }

                // "?." makes the whole chain null when Il2CppRoot is null, leaving Available
                // false.
                _unityRoot = CommonPaths.Il2CppRoot?.Parent.ParentContaining("build.pl");
            }

            public static NPath UnityRoot => _unityRoot;
        }

        public static bool Available
        {
            get { return Paths.UnityRoot != null; }
        }
    }
}
