using System;

namespace Analytics.IBP
{
    /// <summary>
    /// Thrown when an input file lacks data the run needs, e.g. a tundra log without a dagFile.
    /// </summary>
    public class MissingBuildPipelineDataException : Exception
    {
        public MissingBuildPipelineDataException(string message) : base(message)
        {
        }
    }
}
