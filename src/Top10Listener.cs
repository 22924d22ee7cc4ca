/*
 * Keeps the latest trace lines in memory, up to a fixed capacity, and writes them out on request.
 * A lock on the list serialises appending, adding lines and exporting.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace aTubeCatcher
{
    public class Top10Listener : TraceListener
    {
        private readonly int capacity;
        private readonly LinkedList<string> traces;

        public Top10Listener(int capacity)
        {
            this.capacity = capacity;
            this.traces = new LinkedList<string>();
        }

        public override void Write(string? message)
        {
            lock (this.traces)
            {
                // Write appends to the last line, starting one when none is stored yet.
                if (traces.Last == null)
                    traces.AddLast("");
                traces.Last.Value += message;
            }
        }

        public override void WriteLine(string? message)
        {
            lock (this.traces)
            {
                // The oldest line is dropped first, so the count stays at capacity. With capacity
                // 10 and 10 lines held, the first is removed and the new one added, leaving 10.
                // Write never drops lines.
                if (this.traces.Count >= this.capacity)
                    this.traces.RemoveFirst();

                this.traces.AddLast(message);
            }
        }

        public void ExportTo(TextWriter output)
        {
            lock (this.traces)
            {
                foreach (string trace in this.traces)
                    output.WriteLine(trace);
            }
        }
    }
}
