// Stand-in for the Bee build system's Bee.Toolchain.Windows, not rebuilt: the Windows desktop SDK (an MSVC
// installation with a Windows 10 SDK) and its toolchain. No compiler is run.
using Bee.Core;
using Bee.Toolchain.VisualStudio;
using Bee.Toolchain.VisualStudio.MsvcVersions;

namespace Bee.Toolchain.Windows
{
    public class WindowsSdk : VisualStudioSdk
    {
        public WindowsSdk(MsvcInstallation msvc, Windows10Sdk windows10Sdk, Architecture architecture) : base(msvc, windows10Sdk, architecture)
        {
        }

        public override Platform Platform => Platform.Windows;
    }

    public class WindowsToolchain : VisualStudioToolchain
    {
        public WindowsToolchain(WindowsSdk sdk) : base(sdk)
        {
        }
    }
}
