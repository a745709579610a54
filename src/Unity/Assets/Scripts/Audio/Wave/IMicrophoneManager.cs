using System.Collections.Generic;
using UnityEngine.Events;
using Veldetro.Core.Recording;

namespace Audio.Wave
{
    /// <summary>The microphones the app can listen to, the one it listens to, and what it hears.</summary>
    public interface IMicrophoneManager
    {
        IReadOnlyList<IMicrophoneDevice> AllDevices { get; }

        IMicrophoneDevice CurrentDevice { get; }

        UnityEvent OnDevicesChanged { get; }

        /// <summary>16-bit PCM from the current device, with its channel count.</summary>
        UnityEvent<IMicrophoneDevice, byte[], int> OnDataReceived { get; }
    }
}
