using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using NiceIO;

namespace Unity.TinyProfiling
{
    public static class TinyProfiler
    {
        static readonly Stopwatch Clock = Stopwatch.StartNew();
        static readonly List<Dictionary<string, object>> Events = new List<Dictionary<string, object>>();

        public static IDisposable Section(string name)
        {
            // TimeSpan ticks are 100 ns, so dividing by 10 gives microseconds. For example, 25,000
            // ticks is 2,500 µs.
            return new TimedSection(name, Clock.Elapsed.Ticks / 10);
        }

        // Writes the finished sections as Chrome trace events (times in microseconds).
        public static void WriteTo(NPath outputFile)
        {
            // The lock keeps a section ending on another thread from adding to the list while it
            // is being serialized.
            lock (Events)
                File.WriteAllText(outputFile.MakeAbsolute(), JsonSerializer.Serialize(new { traceEvents = Events }));
        }

        class TimedSection : IDisposable
        {
            readonly string _name;
            readonly long _start;

            public TimedSection(string name, long start)
            {
                _name = name;
                _start = start;
            }

            public void Dispose()
            {
                var end = Clock.Elapsed.Ticks / 10;
                // "X" marks a complete event, so start and duration are enough and no separate end
                // event is needed.
                lock (Events)
                    Events.Add(new Dictionary<string, object> { ["name"] = _name, ["ph"] = "X", ["ts"] = _start, ["dur"] = end - _start, ["pid"] = Environment.ProcessId, ["tid"] = Environment.CurrentManagedThreadId });
            }
        }
    }
}
