/*
 * Returns a copy of a built native program whose deployable library dependencies leave out every
 * library the predicate matches, leaving the passed-in program unchanged. Each kept library is
 * also filtered through its own WithoutLibraryDependency with the same predicate.
 */
using System;
using System.Linq;
using Bee.Core;
using Bee.NativeProgramSupport;

public static class BuiltNativeProgramExtensions
{
    public static T WithoutLibraryDependency<T>(this T builtNativeProgram, Func<PrecompiledLibrary, bool> shouldRemoveFunc) where T : BuiltNativeProgram
    {
        var nativeProgramWithoutDependency = (T)((BuiltNativeProgram)builtNativeProgram with {});

        // The clone shares the original's LibraryDependencies object, so that object is copied too
        // before Deployables is replaced.
        var newDeployables = builtNativeProgram.LibraryDependencies with {};
        var filteredDeployables = new FreezableList<PrecompiledLibrary>();
        filteredDeployables.Add(builtNativeProgram.LibraryDependencies.Deployables
            .Where(l => !shouldRemoveFunc(l))
            .Select(l => l.WithoutLibraryDependency(shouldRemoveFunc)));
        newDeployables.Deployables = filteredDeployables;
        nativeProgramWithoutDependency.LibraryDependencies = newDeployables;

        return nativeProgramWithoutDependency;
    }
}
