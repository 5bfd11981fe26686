/*
 * An app package configuration for IL2CPP builds that hands back the configuration it was created
 * from under its concrete type.
 */
using Bee.Core;
using Bee.NativeProgramSupport;
using Bee.NativeProgramSupport.Building;
using Bee.Tools;
using Bee.Toolchain.GNU;

namespace Unity.IL2CPP.Bee.BuildLogic;

public class Il2CppAppPackageConfiguration : NativeAppPackageConfiguration
{
    public Il2CppAppPackageConfiguration(CompilationRequestConfiguration config, AppPackageFormat format)
        : base(config, format)
    {
    }
    
    /// <summary>
    /// Casts the base's NativeProgramConfiguration back to the type the constructor takes; any
    /// other type there would throw InvalidCastException.
    /// </summary>
    public CompilationRequestConfiguration CompilationRequestConfiguration => (CompilationRequestConfiguration)NativeProgramConfiguration;
}
