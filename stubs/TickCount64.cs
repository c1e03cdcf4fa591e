// Stand-in: Environment.TickCount64 (.NET Core 3.0+) for net48, as a C# 14 static extension.
using System.Diagnostics;

namespace MolaArcade;

internal static class EnvironmentExtensions
{
    extension(Environment)
    {
        // Milliseconds from a monotonic clock; only differences are used.
        public static long TickCount64 => Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000);
    }
}
