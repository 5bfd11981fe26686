/*
 * Enumerations that name a runtime backend and a garbage collector choice.
 */
namespace Unity.IL2CPP.Common
{
    public enum RuntimeBackend
    {
        LibIL2CPP,
        LibMono,
    }

    public enum RuntimeGC
    {
        BDWGC,
        SGEN
    }
}
