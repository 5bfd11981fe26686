// Stand-in for the Bee build system's Unity.BuildSystem.ToolingSupport, not rebuilt: collection helpers.
using System.Collections.Generic;

namespace Unity.BuildSystem.ToolingSupport
{
    public static class CollectionExtensions
    {
        public static void Add<T>(this ICollection<T> collection, IEnumerable<T> items)
        {
            foreach (var item in items)
                collection.Add(item);
        }
    }
}
