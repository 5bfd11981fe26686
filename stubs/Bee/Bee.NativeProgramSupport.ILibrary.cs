// Stand-in for Bee's ILibrary (Bee.NativeProgramSupport), not rebuilt: what a native program can link against.
// The stand-in tells libraries apart by their type (NPath, NativeProgramAsLibrary, PrecompiledLibrary).
namespace Bee.NativeProgramSupport
{
    public interface ILibrary
    {
    }
}
