/*
 * Bit flags that can be combined; AllowDebugging is 2 and Development is 4.
 */
using System;

namespace AlreTro.Api
{
    [Flags] public enum EditorSettingsFlags
    {
        None = 0,
        AllowDebugging = 1 << 1,
        Development = 1 << 2
    }
}
