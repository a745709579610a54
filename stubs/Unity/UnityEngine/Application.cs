// Stand-in for Unity's UnityEngine.Application. The player has no browser: a URL it is asked to open is
// recorded and printed.
namespace UnityEngine
{
    public static class Application
    {
        /// <summary>Where the app keeps its files between runs; made, as Unity makes it, when first asked.</summary>
        public static string persistentDataPath { get; } = System.IO.Directory.CreateDirectory(
            System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData, System.Environment.SpecialFolderOption.Create), "Chordzy")).FullName;

        /// <summary>
        /// Settable here; Unity's is read-only, taken from the build's settings.
        /// </summary>
        public static string identifier { get; set; } = "com.chordzy.app";

        /// <summary>The player's log file (the host sets it; empty when there is none).</summary>
        public static string consoleLogPath { get; set; } = "";

        /// <summary>The link the app was launched with (the host sets it; empty when none).</summary>
        public static string absoluteURL { get; set; } = "";

        public static event System.Action<string> deepLinkActivated;

        /// <summary>The app's window gained (true) or lost focus; the headless player's window never changes focus.</summary>
#pragma warning disable CS0067
        public static event System.Action<bool> focusChanged;
#pragma warning restore CS0067

        /// <summary>The host's side: the operating system hands the app a link.</summary>
        public static void ActivateDeepLink(string url)
        {
            absoluteURL = url;
            deepLinkActivated?.Invoke(url);
        }

        /// <summary>Every URL the app asked to open, in order.</summary>
        public static System.Collections.Generic.List<string> OpenedUrls { get; } = new();

        public static void OpenURL(string url)
        {
            OpenedUrls.Add(url);
            System.Console.Error.WriteLine("[URL] " + url);
        }
    }
}
