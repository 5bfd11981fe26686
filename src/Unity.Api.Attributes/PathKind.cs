/*
 * Field attribute recording which PathKind a path-valued option is; OptionObjectsGraph matches it
 * by type name and double-quotes such fields' string values on the command line.
 */
using System;

namespace Unity.Api.Attributes
{
    [AttributeUsage(AttributeTargets.Field)]
    public class IsPathAttribute : Attribute
    {
        public PathKind Kind { get; }

        public IsPathAttribute(PathKind kind)
        {
            Kind = kind;
        }
    }

    public enum PathKind
    {
        InputFile,
        DirectoryWithInputFiles,
        OutputFile,
        OutputDirectory,
        NeitherInputNorOutput,
        ExplicitlyHandledInBuildCode
    }
}
