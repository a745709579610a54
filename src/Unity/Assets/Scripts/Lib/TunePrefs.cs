using System.IO;
using IZ.Core.Json;
using IZ.Core.Data.Attributes;
using UnityEngine;
using Veldetro.Core.Sitemap;
using Veldetro.Core.Sounds.Backing;
using Veldetro.Core.Sounds.Metronome;

namespace Lib
{
    /// <summary>The musician's preferences, kept on this device (prefs.json in the app's data folder): each change is saved.</summary>
    public class TunePrefs
    {
        private MetronomeSettings _metronome = new();
        private string _currentMicrophone;
        private bool _optionalCollectionAllowed;
        private BackingSettings _backing = new();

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

        /// <summary>This install's id, made on its first start.</summary>
        public string ClientId { get; set; } = System.Guid.NewGuid().ToString("N");

        public BackingSettings Backing
        {
            get => _backing;
            set
            {
                _backing = value;
                Save();
            }
        }

        /// <summary>The path of the page to open on the next start, or null.</summary>
        public string RestoreLinkPath { get; set; }

        [OutputIgnore]
        public TuneDeepLink RestoreLink => RestoreLinkPath == null ? null : TuneDeepLink.FromPath(TuneUnity.Singleton, RestoreLinkPath);

        public void SaveRestoreLink(string path)
        {
            RestoreLinkPath = path;
            Save();
        }

        /// <summary>Where to go once signed in (this run only).</summary>
        [OutputIgnore]
        public TuneDeepLink AfterLoginReturnTo { get; set; }

        /// <summary>Whether the musician allows optional usage data.</summary>
        public bool OptionalCollectionAllowed
        {
            get => _optionalCollectionAllowed;
            set
            {
                _optionalCollectionAllowed = value;
                Save();
            }
        }

        public static TunePrefs Load()
        {
            if (File.Exists(FilePath)) return ZJson.DeserializeObject<TunePrefs>(File.ReadAllText(FilePath));
            var prefs = new TunePrefs();
            prefs.Save();
            return prefs;
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, ZJson.SerializeObject(this));
        }
    }
}
