namespace Analytics.IBP.BuildReport
{
    // Library/Bee/buildreport.json: the build's sections as Chrome trace events.
    public class BuildReportData
    {
        public TraceSection[] traceEvents { get; set; }
    }

    public class TraceSection
    {
        public string name { get; set; }
        public double ts { get; set; }
        public double dur { get; set; }
        public TraceSectionArgs args { get; set; }

        // ts and dur are in microseconds.
        public double DurationInMilliseconds() => dur / 1000;
    }

    public class TraceSectionArgs
    {
        public string analytics { get; set; }
    }
}
