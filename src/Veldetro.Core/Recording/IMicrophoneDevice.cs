namespace Veldetro.Core.Recording;

/// <summary>A microphone that can be listened to.</summary>
public interface IMicrophoneDevice
{
    /// <summary>The name a musician is shown.</summary>
    string DeviceName { get; }

    /// <summary>The id the choice is remembered by.</summary>
    string DeviceKey { get; }

    /// <summary>Starts listening: the microphone becomes its manager's current device.</summary>
    void Start();

    void Stop();
}
