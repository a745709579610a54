using System.Collections.Generic;
using Lib;
using UnityEngine.Events;
using Veldetro.Core.Recording;

namespace Audio.Wave
{
    /// <summary>Keeps the microphones the device layer reports, listens to one at a time, and remembers the musician's choice.</summary>
    public class MicrophoneManager : IMicrophoneManager
    {
        private readonly List<IMicrophoneDevice> _devices = new();
        private readonly TunePrefs _prefs;

        public MicrophoneManager(TunePrefs prefs)
        {
            _prefs = prefs;
        }

        public IReadOnlyList<IMicrophoneDevice> AllDevices => _devices;
        public IMicrophoneDevice CurrentDevice { get; private set; }
        public UnityEvent OnDevicesChanged { get; } = new();
        public UnityEvent<IMicrophoneDevice, byte[], int> OnDataReceived { get; } = new();

        /// <summary>A microphone was plugged in; the remembered one is listened to.</summary>
        public void Add(IMicrophoneDevice device)
        {
            _devices.Add(device);
            if (CurrentDevice == null && device.DeviceKey == _prefs.CurrentMicrophone) device.Start();
            OnDevicesChanged.Invoke();
        }

        /// <summary>A microphone was unplugged; if it was listened to, nothing is now.</summary>
        public void Remove(IMicrophoneDevice device)
        {
            if (!_devices.Remove(device)) return;
            if (CurrentDevice == device) CurrentDevice = null;
            OnDevicesChanged.Invoke();
        }

        /// <summary>A device started: it replaces the one listened to, and is remembered.</summary>
        public void Started(IMicrophoneDevice device)
        {
            if (CurrentDevice != null && CurrentDevice != device) CurrentDevice.Stop();
            CurrentDevice = device;
            _prefs.CurrentMicrophone = device.DeviceKey;
        }

        public void Stopped(IMicrophoneDevice device)
        {
            if (CurrentDevice == device) CurrentDevice = null;
        }

        /// <summary>Audio from a device; only the current device is heard.</summary>
        public void Received(IMicrophoneDevice device, byte[] pcm, int channels)
        {
            if (device == CurrentDevice) OnDataReceived.Invoke(device, pcm, channels);
        }
    }
}
