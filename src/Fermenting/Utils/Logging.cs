/*
 * Passes debug and error messages on to the plugin's log, Plugin.FLogger.
 */
namespace Fermenting.Utils
{
    public static class Logging
    {
        public static void LogDebug(string message) => Plugin.FLogger.LogDebug(message);

        public static void LogError(string message) => Plugin.FLogger.LogError(message);
    }
}
