/*
 * Holds one shared instance of each dependency toolchain and, for Emscripten and Node.js, picks
 * the one matching the host OS. Each toolchain finds its files under Il2CppDependencies.Root at
 * ToolChains/<DirectoryName>. The extracted contents sit in a "builds" subfolder and the archive
 * sits in that same top folder. A toolchain is Available when the top folder exists and Extracted
 * when "builds" exists. Equality is by runtime type, so any two instances of the same class
 * compare equal.
 */
using System;
using NiceIO;

namespace Unity.IL2CPP.Common
{
    public static class ToolChains
    {
        /// <summary>
        /// Created once when ToolChains is first used; == and Equals treat these fields as equal to
        /// any other instance of the same class.
        /// </summary>
        public static readonly OSXDependenciesToolChain OSX = new OSXDependenciesToolChain();
        public static readonly WindowsDependenciesToolChain Windows = new WindowsDependenciesToolChain();
        public static readonly iOSDependenciesToolChain iOS = new iOSDependenciesToolChain();
        public static readonly AndroidDependenciesToolChain Android = new AndroidDependenciesToolChain();
        public static readonly EmscriptenDependenciesToolChain Emscripten = new EmscriptenDependenciesToolChain();
        public static readonly EmscriptenFastCompLinuxDependenciesToolChain EmscriptenFastCompLinux = new EmscriptenFastCompLinuxDependenciesToolChain();
        public static readonly EmscriptenFastCompMacDependenciesToolChain EmscriptenFastCompMac = new EmscriptenFastCompMacDependenciesToolChain();
        public static readonly EmscriptenFastCompWinDependenciesToolChain EmscriptenFastCompWin = new EmscriptenFastCompWinDependenciesToolChain();
        public static readonly EmscriptenSdkMacDependenciesToolChain EmscriptenSdkMac = new EmscriptenSdkMacDependenciesToolChain();
        public static readonly EmscriptenSdkWinDependenciesToolChain EmscriptenSdkWin = new EmscriptenSdkWinDependenciesToolChain();
        /// <summary>
        /// The three Node.js toolchains share DirectoryName "nodejs", and so the same TopLevelRoot
        /// and Root; they differ only in archive name and platform subfolder.
        /// </summary>
        public static readonly NodeJsWinDependenciesToolChain NodeJsWin = new NodeJsWinDependenciesToolChain();
        public static readonly NodeJsOsxDependenciesToolChain NodeJsOsx = new NodeJsOsxDependenciesToolChain();
        public static readonly NodeJsLinuxDependenciesToolChain NodeJsLinux = new NodeJsLinuxDependenciesToolChain();

        /// <summary>
        /// Resolved on each read, checking Windows first, then OSX, then Linux; any other OS gets
        /// NotSupportedException.
        /// </summary>
        public static BaseDependenciesToolChain EmscriptenFastCompCurrent
        {
            get {
            if (PlatformUtils.IsWindows())
            {
                return EmscriptenFastCompWin;
            }
            else if (PlatformUtils.IsOSX())
            {
                return EmscriptenFastCompMac;
            }
            else if (PlatformUtils.IsLinux())
            {
                return EmscriptenFastCompLinux;
            }
            else
            {
                throw new NotSupportedException("Unknown or unsupported OS for Emscripten");
            }
            }
        }

        public static BaseDependenciesToolChain EmscriptenSdkCurrent
        {
            get {
            if (PlatformUtils.IsWindows())
            {
                return EmscriptenSdkWin;
            }
            else if (PlatformUtils.IsOSX())
            {
                return EmscriptenSdkMac;
            }
            else if (PlatformUtils.IsLinux())
            {
                // On Linux the plain Emscripten toolchain is returned, while Windows and OSX get
                // their own SDK variants.
                return Emscripten;
            }
            else
            {
                throw new NotSupportedException("Unknown or unsupported OS for Emscripten SDK");
            }
            }
        }

        /// <summary>
        /// Same OS order and failure as the Emscripten selectors, but typed as
        /// NodeJsBaseDependenciesToolChain so callers can reach PlatformRoot and NodeExecutable.
        /// </summary>
        public static NodeJsBaseDependenciesToolChain NodeJsCurrent
        {
            get {
            if (PlatformUtils.IsWindows())
            {
                return NodeJsWin;
            }
            else if (PlatformUtils.IsOSX())
            {
                return NodeJsOsx;
            }
            else if (PlatformUtils.IsLinux())
            {
                return NodeJsLinux;
            }
            else
            {
                throw new NotSupportedException("Unknown or unsupported OS for NodeJS");
            }
            }
        }

        #region ToolChain Definitions
        /// <summary>
        /// Subclasses supply DirectoryName and may change the archive name or the top folder. Root
        /// and BuildsZip derive from TopLevelRoot, so overriding TopLevelRoot moves both.
        /// </summary>
        public abstract class BaseDependenciesToolChain
        {
            public abstract string DirectoryName { get; }
            /// <summary>
            /// Checks only the top folder, not the builds subfolder, so a toolchain can be
            /// Available while still not Extracted.
            /// </summary>
            public virtual bool Available { get { return Il2CppDependencies.Available && TopLevelRoot.Exists(); } }
            public virtual bool Extracted { get { return Il2CppDependencies.Available && Root.Exists(); } }

            // We append builds to the rootpath so that all ToolChains end up in a specific build folder
            public virtual NPath Root { get { return TopLevelRoot.Combine("builds"); } }
            /// <summary>
            /// OSX and iOS keep this default name; Windows, Android and the Emscripten toolchains
            /// switch to "builds.7z", and the Node.js ones to a per-platform 7z name.
            /// </summary>
            public virtual NPath BuildsZip { get { return TopLevelRoot.Combine("builds.zip"); } }
            public virtual NPath TopLevelRoot { get { return Il2CppDependencies.Root.Combine("ToolChains/" + DirectoryName); } }

            /// <summary>
            /// Available is checked before Extracted, so a missing toolchain is reported as
            /// unavailable rather than as not extracted.
            /// </summary>
            public virtual void AssertReadyToUse()
            {
                if (!Available)
                {
                    throw new InvalidOperationException("The toolchain is not available");
                }

                if (!Extracted)
                {
                    throw new InvalidOperationException("The toolchain needs to be extracted before it can be used");
                }
            }

            /// <summary>
            /// Removes only the extracted builds folder and leaves TopLevelRoot with its archive,
            /// so Available is unchanged while Extracted becomes false.
            /// </summary>
            public void DeleteExtractedIfExists()
            {
                if (Root.Exists()) Root.Delete();
            }

            /// <summary>
            /// Gives the relative folder, e.g. "Emscripten/EmscriptenFastComp_Win" or "nodejs"; the
            /// latter does not tell the three Node.js toolchains apart.
            /// </summary>
            public override string ToString()
            {
                return DirectoryName;
            }

            /// <summary>
            /// Hashes by type so it agrees with Equals: every instance of one class gets the same
            /// hash.
            /// </summary>
            public override int GetHashCode()
            {
                return GetType().GetHashCode();
            }

            public override bool Equals(object obj)
            {
                if (obj == null)
                    return false;
                return GetType() == obj.GetType();
            }

            /// <summary>
            /// The casts to object keep the null checks from calling this operator again. Two nulls
            /// are equal, a null and a non-null are not, and otherwise the runtime types decide.
            /// Example: NodeJsWin != NodeJsOsx, though both use "nodejs".
            /// </summary>
            public static bool operator ==(BaseDependenciesToolChain left, BaseDependenciesToolChain right)
            {
                if ((object)left == null || (object)right == null)
                    return (object)left == (object)right;
                return left.GetType() == right.GetType();
            }

            public static bool operator !=(BaseDependenciesToolChain left, BaseDependenciesToolChain right)
            {
                return !(left == right);
            }
        }

        public class OSXDependenciesToolChain : BaseDependenciesToolChain
        {
            public override string DirectoryName { get { return "OSX"; } }

            /// <summary>
            /// Like ToolPath below, this path is resolved directly under Root, so it exists on disk
            /// only once the toolchain is Extracted.
            /// </summary>
            public NPath MacSDKDirectory { get { return Root.Combine("MacOSX10.12.sdk"); } }

            public NPath ToolPath(string path)
            {
                return Root.Combine(path);
            }
        }

        public class WindowsDependenciesToolChain : BaseDependenciesToolChain
        {
            public override string DirectoryName { get { return "Win"; } }
            /// <summary>
            /// Windows uses a 7z archive and, through the TopLevelRoot override, a "vs2017"
            /// subfolder, so Root becomes ToolChains/Win/vs2017/builds.
            /// </summary>
            public override NPath BuildsZip { get { return TopLevelRoot.Combine("builds.7z"); } }

            public NPath SDKDirectory { get { return Root.Combine("SDK_v10"); } }
            public NPath VCDirectory { get { return Root.Combine("VC"); } }
            public string SDKVersion { get { return "10.0.17134.0"; } }

            public override NPath TopLevelRoot
            {
                get { return Il2CppDependencies.Root.Combine("ToolChains/" + DirectoryName + "/vs2017"); }
            }
        }

        public class iOSDependenciesToolChain : BaseDependenciesToolChain
        {
            public override string DirectoryName { get { return "iOS"; } }

            public NPath iOSSDKDirectory { get { return Root.Combine("Xcode.app/Contents/Developer/Platforms/iPhoneOS.platform/Developer/SDKs/iPhoneOS10.1.sdk"); } }

            /// <summary>
            /// Paths are taken relative to the default Xcode toolchain folder inside the extracted
            /// Xcode.app, e.g. "usr/bin/clang" becomes
            /// Root/Xcode.app/Contents/Developer/Toolchains/XcodeDefault.xctoolchain/usr/bin/clang.
            /// </summary>
            public NPath ToolPath(string path)
            {
                return Root.Combine("Xcode.app/Contents/Developer/Toolchains/XcodeDefault.xctoolchain", path);
            }
        }

        public class AndroidDependenciesToolChain : BaseDependenciesToolChain
        {
            public override string DirectoryName { get { return "Android"; } }
            public override NPath BuildsZip { get { return TopLevelRoot.Combine("builds.7z"); } }

            /// <summary>
            /// Built from Il2CppDependencies.Root directly rather than through Root; with the
            /// inherited TopLevelRoot both give ToolChains/Android/builds/sdk.
            /// </summary>
            public NPath AndroidSDKDirectory { get { return Il2CppDependencies.Root.Combine("ToolChains/" + DirectoryName + "/builds/sdk"); } }
            public NPath AndroidNDKDirectory { get { return Il2CppDependencies.Root.Combine("ToolChains/" + DirectoryName + "/builds/ndk"); } }
        }

        public class EmscriptenDependenciesToolChain : BaseDependenciesToolChain
        {
            /// <summary>
            /// Each Emscripten variant lives in its own subfolder of ToolChains/Emscripten and uses
            /// a builds.7z archive.
            /// </summary>
            public override string DirectoryName { get { return "Emscripten/Emscripten"; } }
            public override NPath BuildsZip { get { return TopLevelRoot.Combine("builds.7z"); } }
        }

        public class EmscriptenFastCompLinuxDependenciesToolChain : BaseDependenciesToolChain
        {
            public override string DirectoryName { get { return "Emscripten/EmscriptenFastComp_Linux"; } }
            public override NPath BuildsZip { get { return TopLevelRoot.Combine("builds.7z"); } }
        }

        public class EmscriptenFastCompMacDependenciesToolChain : BaseDependenciesToolChain
        {
            public override string DirectoryName { get { return "Emscripten/EmscriptenFastComp_Mac"; } }
            public override NPath BuildsZip { get { return TopLevelRoot.Combine("builds.7z"); } }
        }

        public class EmscriptenFastCompWinDependenciesToolChain : BaseDependenciesToolChain
        {
            public override string DirectoryName { get { return "Emscripten/EmscriptenFastComp_Win"; } }
            public override NPath BuildsZip { get { return TopLevelRoot.Combine("builds.7z"); } }
        }

        public class EmscriptenSdkMacDependenciesToolChain : BaseDependenciesToolChain
        {
            public override string DirectoryName { get { return "Emscripten/EmscriptenSdk_Mac"; } }
            public override NPath BuildsZip { get { return TopLevelRoot.Combine("builds.7z"); } }
        }

        public class EmscriptenSdkWinDependenciesToolChain : BaseDependenciesToolChain
        {
            public override string DirectoryName { get { return "Emscripten/EmscriptenSdk_Win"; } }
            public override NPath BuildsZip { get { return TopLevelRoot.Combine("builds.7z"); } }
        }

        public abstract class NodeJsBaseDependenciesToolChain : BaseDependenciesToolChain
        {
            /// <summary>
            /// PlatformRoot is the per-OS folder inside the shared Root, and NodeExecutable the
            /// node binary within it.
            /// </summary>
            public abstract NPath PlatformRoot { get; }
            public abstract NPath NodeExecutable { get; }
        }

        public class NodeJsWinDependenciesToolChain : NodeJsBaseDependenciesToolChain
        {
            public override string DirectoryName { get { return "nodejs"; } }
            public override NPath BuildsZip { get { return TopLevelRoot.Combine("builds_win64.7z"); } }
            public override NPath PlatformRoot { get { return Root.Combine("win64"); } }
            /// <summary>
            /// Windows keeps node.exe at the top of its platform folder, while the OSX and Linux
            /// builds keep node under bin.
            /// </summary>
            public override NPath NodeExecutable { get { return PlatformRoot.Combine("node.exe"); } }
        }

        public class NodeJsOsxDependenciesToolChain : NodeJsBaseDependenciesToolChain
        {
            public override string DirectoryName { get { return "nodejs"; } }
            public override NPath BuildsZip { get { return TopLevelRoot.Combine("builds_macosx.7z"); } }
            public override NPath PlatformRoot { get { return Root.Combine("osx"); } }
            public override NPath NodeExecutable { get { return PlatformRoot.Combine("bin/node"); } }
        }

        public class NodeJsLinuxDependenciesToolChain : NodeJsBaseDependenciesToolChain
        {
            public override string DirectoryName { get { return "nodejs"; } }
            public override NPath BuildsZip { get { return TopLevelRoot.Combine("builds_linux64.7z"); } }
            public override NPath PlatformRoot { get { return Root.Combine("linux64"); } }
            public override NPath NodeExecutable { get { return PlatformRoot.Combine("bin/node"); } }
        }
        #endregion
    }
}
