// Stand-in for Unity's UnityEngine.Debug: the player's log goes to standard error.
namespace UnityEngine
{
    public static class Debug
    {
        public static void LogException(System.Exception exception) => System.Console.Error.WriteLine("Exception: " + exception);
    }
}
