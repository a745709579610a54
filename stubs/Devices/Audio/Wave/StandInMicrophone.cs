// Stand-in for a microphone of the sound device: the host plugs it in and feeds it 16-bit PCM (a file, a
// test's samples); starting, stopping and what it captured are logged.
using Serilog;
using Veldetro.Core.Recording;

namespace Audio.Wave
{
    public class StandInMicrophone : IMicrophoneDevice
    {
        private readonly MicrophoneManager _manager;
        private readonly ILogger _log;

        public StandInMicrophone(MicrophoneManager manager, ILogger log, string name, string key)
        {
            _manager = manager;
            _log = log;
            DeviceName = name;
            DeviceKey = key;
        }

        public string DeviceName { get; }
        public string DeviceKey { get; }
        public bool IsStarted { get; private set; }

        public void Start()
        {
            IsStarted = true;
            _log.Information("[MIC] start {name}", DeviceName);
            _manager.Started(this);
        }

        public void Stop()
        {
            if (!IsStarted) return;
            IsStarted = false;
            _log.Information("[MIC] stop {name}", DeviceName);
            _manager.Stopped(this);
        }

        /// <summary>Delivers captured audio, as the device would while it is started.</summary>
        public void Capture(byte[] pcm, int channels)
        {
            if (!IsStarted) return;
            _log.Debug("[MIC] {name} captured {bytes} bytes", DeviceName, pcm.Length);
            _manager.Received(this, pcm, channels);
        }
    }
}
