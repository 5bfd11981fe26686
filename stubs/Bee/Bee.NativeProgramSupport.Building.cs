// Stand-in for the Bee build system's Bee.NativeProgramSupport.Building, not rebuilt: the configuration of an app
// package whose entry point is a native program.
namespace Bee.NativeProgramSupport.Building
{
    public class NativeAppPackageConfiguration : AppPackageConfiguration
    {
        public NativeAppPackageConfiguration(NativeProgramConfiguration nativeProgramConfiguration, AppPackageFormat format) : base(format)
        {
            NativeProgramConfiguration = nativeProgramConfiguration;
        }

        public NativeProgramConfiguration NativeProgramConfiguration { get; }
    }
}
