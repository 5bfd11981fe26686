namespace Analytics.IBP.PlayerDag
{
    // The player build graph: its nodes (actions), each with the rest of its fields left unread.
    public class PlayerDagData
    {
        public Node[] Nodes { get; set; }
    }

    public class Node
    {
        public string Annotation { get; set; }
        public string[] TargetDirectories { get; set; }

        /// <summary>
        /// e.g. an Annotation of "Compile foo.cpp" gives "Compile"; a null Annotation throws.
        /// </summary>
        public string AnnotationName() => Annotation.Split(' ')[0];
    }
}
