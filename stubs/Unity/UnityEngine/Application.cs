// Stand-in for Unity's UnityEngine.Application. The player has no browser: a URL it is asked to open is
// recorded and printed.
namespace UnityEngine
{
    public static class Application
    {
        /// <summary>Where the app keeps its files between runs.</summary>
        public static string persistentDataPath { get; } =
            System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "Chordzy");

        /// <summary>Every URL the app asked to open, in order.</summary>
        public static System.Collections.Generic.List<string> OpenedUrls { get; } = new();

        public static void OpenURL(string url)
        {
            OpenedUrls.Add(url);
            System.Console.Error.WriteLine("[URL] " + url);
        }
    }
}
