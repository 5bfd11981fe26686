using System;

namespace Analytics
{
    /// <summary>
    /// Every value is its own bit, so sources combine, e.g. AlreTro | Il2Cpp = 3.
    /// </summary>
    [Flags]
    public enum DataSources
    {
        None = 0,
        AlreTro = 1,
        Il2Cpp = 2,
        PlayerBuildTiming = 4,
        EditorTimedSections = 8
    }
}
