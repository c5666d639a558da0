/*
 * Writes to the plug-in's log source in the loader's log.
 */
namespace SpeedrunGym.Source;

internal static class Log
{
    internal static void Info(object message) => SpeedrunGymPlugin.Instance.LogSource.LogInfo(message);

    internal static void Warning(object message) => SpeedrunGymPlugin.Instance.LogSource.LogWarning(message);

    internal static void Error(object message) => SpeedrunGymPlugin.Instance.LogSource.LogError(message);
}
