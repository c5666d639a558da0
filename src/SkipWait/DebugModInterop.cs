/*
 * Reaches the DebugMod plug-in when it is loaded: Installed tells whether it is, and LogConsole
 * writes a line to its console.
 */
namespace SpeedrunGym.Source.SkipWait;

internal static class DebugModInterop
{
    internal static bool Installed => DebugMod.DebugMod.Instance;

    internal static void LogConsole(string message) => DebugMod.DebugMod.LogToConsole(message);
}
