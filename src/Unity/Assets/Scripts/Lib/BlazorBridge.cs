using System.Collections.Generic;
using System.IO;
using IZ.Core.Json;
using UnityEngine;

namespace Lib
{
    /// <summary>What the app asks of the page or program hosting the player: opening a URL (in the browser), and keeping
    /// small preferences (bridge-prefs.json beside the app's data).</summary>
    public static class BlazorBridge
    {
        private static Dictionary<string, string> _prefs;

        private static string PrefsPath => Path.Combine(Application.persistentDataPath, "bridge-prefs.json");

        private static Dictionary<string, string> Prefs => _prefs ??= File.Exists(PrefsPath)
            ? ZJson.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(PrefsPath))
            : new Dictionary<string, string>();

        public static void OpenUrl(string url) => Application.OpenURL(url);

        public static string GetPref(string key) => Prefs.TryGetValue(key, out var value) ? value : null;

        public static void SetPref(string key, string value) => Prefs[key] = value;

        public static void SavePrefs()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PrefsPath)!);
            File.WriteAllText(PrefsPath, ZJson.SerializeObject(Prefs));
        }
    }
}
