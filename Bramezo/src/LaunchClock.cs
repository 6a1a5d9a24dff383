using System;
using System.Diagnostics;

namespace Bramezo;

/// <summary>Start-up timing reference.</summary>
public static class LaunchClock
{
    /// <summary>The wall-clock time at module initialization.</summary>
    public static DateTime FirstCode { get; private set; }
    /// <summary>
    /// Runs when the module loads, before other code in it; DateTime.Now and Process.StartTime are
    /// both local time, so their difference holds.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer] internal static void Started() => FirstCode = DateTime.Now;
    /// <summary>Milliseconds from the process start time to <paramref name="moment"/>.</summary>
    public static double SinceProcessStart(DateTime moment)
        => (moment - Process.GetCurrentProcess().StartTime).TotalMilliseconds;
}
