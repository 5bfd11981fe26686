/*
 * Translates an IL2CPP architecture name into the Bee Architecture used by the build. It accepts
 * four CPU names plus one Emscripten name, compares them without regard to case, and rejects
 * anything else.
 */
using System;
using Bee.Core;
using Bee.NativeProgramSupport;
using Bee.Tools;
using Bee.Toolchain.GNU;
using Bee.Core.Stevedore;
using Unity.IL2CPP.Api;

namespace Unity.IL2CPP.Bee.BuildLogic
{
    /// <summary>
    /// Maps IL2CPP architectures to Bee architectures.
    /// </summary>
    public static class BeeArchitectures
    {
        /// <summary>
        /// Matching is ordinal and case-insensitive, so "X64" and "x64" both give Architecture.x64.
        /// A null argument throws NullReferenceException on the first Equals call.
        /// </summary>
        public static Architecture For(string il2cppArchitecture)
        {
            if (il2cppArchitecture.Equals("x64", StringComparison.OrdinalIgnoreCase))
                return Architecture.x64;
            if (il2cppArchitecture.Equals("x86", StringComparison.OrdinalIgnoreCase))
                return Architecture.x86;
            if (il2cppArchitecture.Equals("armv7", StringComparison.OrdinalIgnoreCase))
                return Architecture.Armv7;
            if (il2cppArchitecture.Equals("arm64", StringComparison.OrdinalIgnoreCase))
                return Architecture.Arm64;
            if (il2cppArchitecture.Equals("EmscriptenJavaScript", StringComparison.OrdinalIgnoreCase))
                return EmscriptenArchitecture.Wasm;
            // Any name not matched above is refused with an exception rather than falling back to
            // a default architecture.
            throw new ArgumentException("Unknown architecture: " + il2cppArchitecture);
        }
    }
}
