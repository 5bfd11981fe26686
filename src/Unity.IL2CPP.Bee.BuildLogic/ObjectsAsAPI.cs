/*
 * Walks option object graphs and collects the paths declared by fields marked with
 * IsPathAttribute. Each root's fields come from OptionObjectsGraph.GetValuesFromGraph. The
 * attribute's Kind decides where a field's value goes: into a lazy sequence of input files, or
 * into separate output file and output directory arrays. Field values are turned into paths by
 * ExtractPathsFromValue.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Unity.BuildSystem.ToolingSupport;
using Unity.Api.Attributes;
using NiceIO;
using Bee.Tools;

namespace Unity.IL2CPP.Bee.BuildLogic
{
    static class ObjectsAsAPI
    {
        /// <summary>
        /// Paths are yielded lazily, so nothing is walked or checked until the result is
        /// enumerated.
        /// </summary>
        public static IEnumerable<NPath> ExtractInputFilesFromAttributesIn(params object[] optionsGraphRoots)
        {
            // Null roots are skipped instead of being passed into the graph walk.
            foreach (var optionsGraphRoot in optionsGraphRoots.Where(o => o != null))
            {
                foreach (var (field, memberDeclaringType, value, parentObject) in OptionObjectsGraph.GetValuesFromGraph(optionsGraphRoot))
                {
                    var pathAttribute = field.GetCustomAttribute<IsPathAttribute>();
                    // Fields without the attribute, and path fields left unset, add nothing.
                    if (pathAttribute == null || value == null)
                        continue;

                    switch (pathAttribute.Kind)
                    {
                        case PathKind.InputFile:
                            foreach (var path in ExtractPathsFromValue(value, field))
                                yield return path;
                            break;

                        case PathKind.DirectoryWithInputFiles:
                            foreach (var dir in ExtractPathsFromValue(value, field))
                            {
                                // Passing false lists only the files directly inside each
                                // directory, not those in subdirectories.
                                foreach (var path in dir.Files(false))
                                    yield return path;
                            }
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// A plain string gives one path, and a string sequence gives one path per element.
        /// </summary>
        static IEnumerable<NPath> ExtractPathsFromValue(object value, MemberInfo field)
        {
            switch (value)
            {
                case IEnumerable<string> paths:
                    foreach (var path in paths)
                        yield return path;
                    break;

                case string path:
                    yield return path;
                    break;

                default:
                    // Any other value type throws, but only once the sequence is enumerated.
                    throw new System.InvalidOperationException($"Unexpected type {value.GetType()} on field {field.Name}");
            }
        }

        public static (NPath[] OutputFiles, NPath[] OutputDirectories) ExtractTargetsFromAttributesIn(params object[] optionsGraphRoots)
        {
            var outputFiles = new List<NPath>();
            var outputDirectories = new List<NPath>();
            foreach (var optionsGraphRoot in optionsGraphRoots)
            {
                foreach (var (field, memberDeclaringType, value, parentObject) in OptionObjectsGraph.GetValuesFromGraph(optionsGraphRoot))
                {
                    var pathAttribute = field.GetCustomAttribute<IsPathAttribute>();
                    if (pathAttribute == null || value == null)
                        continue;

                    switch (pathAttribute.Kind)
                    {
                        case PathKind.OutputFile:
                            outputFiles.Add(ExtractPathsFromValue(value, field));
                            break;
                        case PathKind.OutputDirectory:
                            outputDirectories.Add(ExtractPathsFromValue(value, field));
                            break;
                        // Input kinds are ignored here, since this method gathers only build
                        // targets.
                        default:
                            break;
                    }
                }
            }

            return (outputFiles.ToArray(), outputDirectories.ToArray());
        }
    }
}
