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
        private string _currentMicrophone;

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

        /// <summary>The key of the microphone the musician chose, or null.</summary>
        public string CurrentMicrophone
        {
            get => _currentMicrophone;
            set
            {
                _currentMicrophone = value;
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
