using System;

namespace Lib
{
    /// <summary>The sound output's settings: the speaker used and its sample rate; each change is announced by name.</summary>
    public class TuneUnityPrefs
    {
        private string _currentSpeaker;
        private double _sampleRate = 48000;

        public event EventHandler<string> OnValueChanged;

        public string CurrentSpeaker
        {
            get => _currentSpeaker;
            set => Set(ref _currentSpeaker, value, nameof(CurrentSpeaker));
        }

        public double SampleRate
        {
            get => _sampleRate;
            set => Set(ref _sampleRate, value, nameof(SampleRate));
        }

        private void Set<T>(ref T field, T value, string name)
        {
            field = value;
            OnValueChanged?.Invoke(this, name);
        }
    }
}
