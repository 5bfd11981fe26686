using NiceIO;

namespace Unity.IL2CPP.Api
{
    public class EnvironmentData
    {
        public NPath Il2CppDistributionDirectory;
        public NPath Il2CppDepsDirectory;
        public NPath DirectoryHoldingIL2CPP;
        public NPath DirectoryHoldingAlreTro;
        public string Il2CppInvocationString;
        public string LinkerInvocationString;
        // relative to Il2CppDistributionDirectory
        public string BigLibIl2CppDirectory;
        public string TinyLibIl2CppDirectory;
        /// <summary>
        /// Android build logic checks this for null and adds the krait signal handler source only
        /// when it is set.
        /// </summary>
        public string BdwgcDirectory;
        public string MonoSourcesDirectory;
        public string BaselibDirectory;
    }
}
