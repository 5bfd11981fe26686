using System;
using System.Linq;
using Bee.Core;
using Bee.NativeProgramSupport;

public static class BuiltNativeProgramExtensions
{
    public static T WithoutLibraryDependency<T>(this T builtNativeProgram, Func<PrecompiledLibrary, bool> shouldRemoveFunc) where T : BuiltNativeProgram
    {
        var nativeProgramWithoutDependency = (T)((BuiltNativeProgram)builtNativeProgram with {});

        var nativeProgram = (BuiltNativeProgram)nativeProgramWithoutDependency;
        var newDeployables = builtNativeProgram.LibraryDependencies with {};
        var newDeployablesWithoutBaselib = newDeployables;
        var filteredDeployables = new FreezableList<PrecompiledLibrary>();
        filteredDeployables.Add(builtNativeProgram.LibraryDependencies.Deployables
            .Where(l => !shouldRemoveFunc(l))
            .Select(l => l.WithoutLibraryDependency(shouldRemoveFunc)));
        newDeployablesWithoutBaselib.Deployables = filteredDeployables;
        nativeProgram.LibraryDependencies = newDeployables;

        return nativeProgramWithoutDependency;
    }
}
