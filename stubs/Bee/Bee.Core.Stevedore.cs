// Stand-in for the Bee build system's Bee.Core.Stevedore, not rebuilt: the settings a build program gives for
// Stevedore (Bee's artifact downloader). The stand-in downloads nothing.
using System;

namespace Bee.Core.Stevedore
{
    public class StevedoreSettings
    {
        public bool EnforceManifest { get; set; }
        public Action<Exception> OnManifestEnforcementError { get; set; }
    }
}
