/*
 * Gives artifacts of each program and configuration a Root folder named by hashing both, and names
 * lump and object files by hashing their source paths.
 */
using Bee.NativeProgramSupport;
using Bee.Tools;
using NiceIO;

namespace Unity.IL2CPP.Bee.IL2CPPExeCompileCppBuildProgram
{
    class IL2CPPArtifactLocationPolicy : ArtifactLocationPolicy
    {
        public override NPath Root { get; }

        public IL2CPPArtifactLocationPolicy(NativeProgram program, NativeProgramConfiguration configuration)
        {
            var hash = new KnuthHash();
            hash.Add(program.Name);
            hash.Add(configuration.Identifier);

            // Set only here, so every path this policy returns for one program and configuration
            // sits under the same folder.
            Root = hash.GetStringValue(4);
        }

        static string HashedPath(NPath path)
        {
            var hash = new KnuthHash();
            hash.Add(path);
            return hash.GetStringValue(12);
        }

        /// <summary>
        /// The bucket number is appended to the directory hash, so bucket 3 yields
        /// "&lt;hash&gt;3.lump.cpp" under Root.
        /// </summary>
        public override NPath ForGeneratedLumpCppFilePath(NPath directoryContainingLumpedFiles, string extension, int bucketIdentifier)
            => Root.Combine($"{HashedPath(directoryContainingLumpedFiles)}{bucketIdentifier}.lump.cpp");

        /// <summary>
        /// For extension "o", the result is "&lt;hash&gt;.o" under Root.
        /// </summary>
        protected override NPath ForObjectFileImpl(NPath sourceFile, string objectExtension) => Root.Combine(HashedPath(sourceFile) + "." + objectExtension);
    }
}
