namespace Analytics
{
    /// <summary>
    /// The values are ordered: not configured, configured but skipped, and executed.
    /// </summary>
    public enum ToolState
    {
        NotUsed,
        UsedButNotRan,
        Ran
    }
}
