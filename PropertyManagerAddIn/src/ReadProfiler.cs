/*
 * Collects timings for the named steps of one read, plus free-form facts, and formats them as a
 * text table. Callers wrap a step in using (Measure(name)). Disposing the returned scope adds the
 * elapsed stopwatch ticks and one call to that step's entry, so a step measured in a loop
 * accumulates. The total clock starts when the profiler is created.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;

namespace PropertyManagerAddIn
{
    /// <summary>
    /// Per-step timing for one full read, so "where does the time go" is an
    /// answer rather than a guess.
    /// </summary>
    public sealed class ReadProfiler
    {
        readonly Dictionary<string, Entry> m_Entries = new Dictionary<string, Entry>();
        /// <summary>
        /// Step names in first-measured order, since the report lists steps in that order rather
        /// than in dictionary order.
        /// </summary>
        readonly List<string> m_Order = new List<string>();
        readonly Stopwatch m_Total = Stopwatch.StartNew();
        /// <summary>Values worth reporting next to the timings (model, mode, counts...).</summary>
        readonly Dictionary<string, string> m_Facts = new Dictionary<string, string>();

        public IDisposable Measure(string step) => new Scope(this, step);

        /// <summary>A measured phase; accumulates under its own name.</summary>
        sealed class Scope : IDisposable
        {
            readonly ReadProfiler m_Owner;
            readonly string m_Step;
            readonly long m_Start = Stopwatch.GetTimestamp();

            public Scope(ReadProfiler owner, string step) { m_Owner = owner; m_Step = step; }

            public void Dispose() { m_Owner.Add(m_Step, Stopwatch.GetTimestamp() - m_Start); }
        }

        /// <summary>Records a value that is reported above the timings.</summary>
        public void Fact(string name, object value) => m_Facts[name] = Convert.ToString(value);

        public TimeSpan Total => m_Total.Elapsed;

        void Add(string step, long ticks)
        {
            Entry e;
            if (!m_Entries.TryGetValue(step, out e))
            {
                e = new Entry();
                m_Entries[step] = e;
                m_Order.Add(step);
            }
            e.Ticks += ticks;
            e.Count++;
        }

        /// <summary>Total milliseconds accumulated under <paramref name="step"/>; 0 if never measured.</summary>
        public double Milliseconds(string step)
        {
            Entry e;
            // Ticks are converted with Stopwatch.Frequency: 25,000 ticks at 10,000,000 per second
            // give 2.5 ms.
            return m_Entries.TryGetValue(step, out e) ? e.Ticks * 1000.0 / Stopwatch.Frequency : 0;
        }

        public string Report()
        {
            var sb = new StringBuilder();
            foreach (var kvp in m_Facts) { sb.AppendLine(kvp.Key + ": " + kvp.Value); }
            // Per-call time is ms × 1000 / calls, so 12.0 ms over 4 calls prints 3000 µs. Nested
            // steps are each counted, so the rows can add up to more than the wall total.
            sb.AppendLine(string.Format("{0,-34}{1,10}{2,8}{3,10}", "step", "ms", "calls", "µs/call"));
            foreach (var step in m_Order)
            {
                var e = m_Entries[step];
                double ms = e.Ticks * 1000.0 / Stopwatch.Frequency;
                sb.AppendLine(string.Format("{0,-34}{1,10:0.0}{2,8}{3,10:0}",
                    step, ms, e.Count, ms * 1000.0 / Math.Max(1, e.Count)));
            }
            sb.AppendLine(string.Format("{0,-34}{1,10:0.0}", "TOTAL (wall)", m_Total.Elapsed.TotalMilliseconds));
            return sb.ToString();
        }

        sealed class Entry
        {
            public long Ticks;
            public int Count;
        }
    }
}
