/*
 * Locates the UnitTest++ sources once and exposes them through the single shared Current instance.
 */
using System;
using System.IO;
using Unity.IL2CPP.Common;
using NiceIO;

namespace Unity.IL2CPP.Common
{
    public class UnitTestPlusPlusInstall
    {
        private readonly NPath _installRoot;

        public NPath Path { get { return _installRoot; } }

        private UnitTestPlusPlusInstall()
        {
            _installRoot = FindInstallRoot();
        }

        /// <summary>
        /// Uses the dependencies copy only when the Unity source tree is absent. With source
        /// present, the tree's External/UnitTest++/src is used even if dependencies exist; with
        /// neither, it throws.
        /// </summary>
        private static NPath FindInstallRoot()
        {
            if (Il2CppDependencies.Available && !UnitySourceCode.Available)
                return Il2CppDependencies.Root.Combine("UnitTest++");

            if (!UnitySourceCode.Available)
                throw new InvalidOperationException("Unable to find UnitTest++ install.");

            return UnitySourceCode.Paths.UnityRoot.Combine("External/UnitTest++/src");
        }

        /// <summary>
        /// Set when the type initialises, so an exception from FindInstallRoot surfaces as a
        /// TypeInitializationException on first use of UnitTestPlusPlusInstall.
        /// </summary>
        public static UnitTestPlusPlusInstall Current = new UnitTestPlusPlusInstall();
    }
}
