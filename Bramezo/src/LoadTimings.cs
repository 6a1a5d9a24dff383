using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;

namespace Bramezo;

/// <summary>Opt-in load profiling: enabled by the --load-timings command-line flag.</summary>
public static class LoadTimings
{
    /// <summary>Set when the --load-timings flag is on the command line.</summary>
    public static bool Enabled = Array.IndexOf(Environment.GetCommandLineArgs(), "--load-timings") >= 0;
    /// <summary>
    /// All access to Pieces and Order goes through this lock, so threads can add at the same time.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly Dictionary<string, (long Ticks, int Count)> Pieces = new();
    private static readonly List<string> Order = new();
    /// <summary>
    /// Each thread keeps its own lap mark, so Lap on one thread is unaffected by laps on another.
    /// </summary>
    [ThreadStatic] private static long _lap;

    public readonly struct Scope : IDisposable
    {
        private readonly string _name;
        private readonly long _start;
        internal Scope(string name) { _name = name; _start = Stopwatch.GetTimestamp(); }
        public void Dispose()
        {
            // A default Scope, returned while disabled, has no name and records nothing.
            if (_name != null) Add(_name, Stopwatch.GetTimestamp() - _start);
        }
    }
    /// <summary>Time one piece: <c>using (LoadTimings.Measure("name"))</c>. Pieces
    /// accumulate by name and report in first-seen order.</summary>
    public static Scope Measure(string name) => Enabled ? new(name) : default;
    /// <summary>Record pieces timed externally.</summary>
    public static void Record(string name, long ticks) { if (Enabled) Add(name, ticks); }
    /// <summary>Mark the start of a straight-line load sequence on this thread.</summary>
    public static void Start() { if (Enabled) _lap = Stopwatch.GetTimestamp(); }
    /// <summary>Charge everything since the previous mark to <paramref name="name"/>. Measures
    /// only the thread it is called on.</summary>
    public static void Lap(string name)
    {
        if (!Enabled) return;
        long now = Stopwatch.GetTimestamp();
        Add(name, now - _lap);
        _lap = now;
    }
    private static void Add(string name, long ticks)
    {
        lock (Gate)
        {
            // Order keeps first-seen order, since the dictionary does not guarantee one.
            if (!Pieces.TryGetValue(name, out var piece)) { Order.Add(name); piece = default; }
            // Repeated names add their ticks and count the calls.
            Pieces[name] = (piece.Ticks + ticks, piece.Count + 1);
        }
    }
    /// <summary>Print the accumulated breakdown as one grep-friendly line and reset.</summary>
    public static void Report(string label)
    {
        if (!Enabled) return;
        lock (Gate)
        {
            var line = new StringBuilder("BRAMEZO_LOAD_TIMINGS " + label);
            foreach (string name in Order)
            {
                var piece = Pieces[name];
                // Stopwatch ticks become milliseconds; two calls totalling 12.3 ms print as
                // name=12.3x2.
                double ms = piece.Ticks * 1000.0 / Stopwatch.Frequency;
                line.Append($" {name}={ms:F1}{(piece.Count > 1 ? "x" + piece.Count : "")}");
            }
            Log(line.ToString());
            // Reporting resets the totals, so each report covers only what followed the last.
            Pieces.Clear(); Order.Clear();
        }
    }
    /// <summary>Line sink; defaults to the console.</summary>
    public static Action<string> Log = Console.WriteLine;
}
