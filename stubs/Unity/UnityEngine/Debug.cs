// Stand-in for Unity's UnityEngine.Debug: the player's log goes to standard error.
namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) => System.Console.Error.WriteLine(message);
        public static void LogWarning(object message) => System.Console.Error.WriteLine("Warning: " + message);
        public static void LogError(object message) => System.Console.Error.WriteLine("Error: " + message);
        public static void LogException(System.Exception exception) => System.Console.Error.WriteLine("Exception: " + exception);
    }
}
