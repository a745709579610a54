// Stand-in for Unity's UnityEngine.Application.
namespace UnityEngine
{
    public static class Application
    {
        /// <summary>Where the app keeps its files between runs.</summary>
        public static string persistentDataPath { get; } =
            System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "Chordzy");
    }
}
