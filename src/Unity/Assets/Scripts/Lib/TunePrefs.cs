using System.IO;
using IZ.Core.Json;
using UnityEngine;
using Veldetro.Core.Sounds.Metronome;

namespace Lib
{
    /// <summary>The musician's preferences, kept on this device (prefs.json in the app's data folder): each change is saved.</summary>
    public class TunePrefs
    {
        private MetronomeSettings _metronome = new();

        public static string FilePath => Path.Combine(Application.persistentDataPath, "prefs.json");

        public MetronomeSettings Metronome
        {
            get => _metronome;
            set
            {
                _metronome = value;
                Save();
            }
        }

        public static TunePrefs Load() =>
            File.Exists(FilePath) ? ZJson.DeserializeObject<TunePrefs>(File.ReadAllText(FilePath)) : new TunePrefs();

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, ZJson.SerializeObject(this));
        }
    }
}
