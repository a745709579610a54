// Stand-in for the BASS audio output: nothing is heard, so a capture of its output is silence, written as a 16-bit
// mono WAV as long as the capture ran.
using System.Diagnostics;
using System.IO;
using Cysharp.Threading.Tasks;
using Serilog;
using UnityEngine;
using Veldetro.Core.Synths.Sf2;

namespace Audio.Wave.BassNet.Speakers
{
    public class BassNetSpeaker
    {
        public const int SampleRate = 44100;
        private readonly ILogger _log;
        private Stopwatch _capture;

        public BassNetSpeaker(ILogger log, string name)
        {
            _log = log;
            Name = name;
        }

        public string Name { get; }

        /// <summary>Starts capturing the output, or stops and writes what was captured.</summary>
        public UniTask<(string Result, string Rejection)> CaptureOutput(bool start)
        {
            if (start)
            {
                _capture = Stopwatch.StartNew();
                _log.Information("[AUDIO] capturing {speaker}", Name);
                return new UniTask<(string, string)>(System.Threading.Tasks.Task.FromResult(("capturing " + Name, (string)null)));
            }
            if (_capture == null)
                return new UniTask<(string, string)>(System.Threading.Tasks.Task.FromResult(((string)null, "no capture was started")));
            var samples = new short[(int)(_capture.Elapsed.TotalSeconds * SampleRate)];
            _capture = null;
            var file = Path.Combine(Application.persistentDataPath, "captures", "output-" + System.DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + ".wav");
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllBytes(file, WavFile.WriteMono16(samples, SampleRate));
            _log.Information("[AUDIO] captured {seconds:0.0} s to {file}", samples.Length / (double)SampleRate, file);
            return new UniTask<(string, string)>(System.Threading.Tasks.Task.FromResult(("captured " + file, (string)null)));
        }
    }

    /// <summary>The device's outputs and the one in use.</summary>
    public class Speakers
    {
        public BassNetSpeaker CurrentDevice { get; set; }
    }
}
