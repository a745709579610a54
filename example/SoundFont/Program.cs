/*
 * Converts a WAV file into a one-zone SoundFont, reads the written file back to print what a
 * reader sees, and reports its WebAudioFont preview size. Exits with 2 when no input is given, 1
 * on a malformed WAV or SoundFont, and 0 otherwise.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Veldetro.Core.Songs;
using Veldetro.Core.Synths;
using Veldetro.Core.Synths.Sf2;

// Composes a one-zone instrument from a WAV file, writes it as .sf2, reads it back and
// prints its presets, zones and the size of its WebAudioFont preview.
if (args.Length < 1)
{
    Console.Error.WriteLine("usage: dotnet run --project example/SoundFont -- input.wav [output.sf2]");
    return 2;
}
string input = args[0];
// Without a second argument the output sits beside the input, e.g. drums/kick.wav becomes
// drums/kick.sf2.
string output = args.Length > 1 ? args[1] : Path.ChangeExtension(input, ".sf2");
try
{
    WavFile wav = WavFile.Read(File.ReadAllBytes(input));
    Console.WriteLine($"{input}: {wav.Channels} channel(s), {wav.BitsPerSample} bit, {wav.SampleRate} Hz, {wav.DurationSeconds:0.###} s");
    string name = Path.GetFileNameWithoutExtension(input);
    // The sample is mixed down to mono and placed in a single part with a default zone.
    Sf2Preset preset = Sf2Composer.Compose(name, new[]
    {
        new Sf2ComposerPart { Zone = new SoundFontZoneInput(), Pcm = wav.ToMono(), SampleRate = (uint)wav.SampleRate, SampleName = name }
    });
    byte[] sf2 = Sf2Composer.Write(preset, new Dictionary<string, string> { ["INAM"] = name });
    File.WriteAllBytes(output, sf2);
    Console.WriteLine($"wrote {output} ({sf2.Length} bytes)");

    using (FileStream stream = File.OpenRead(output))
    {
        Sf2File file = Sf2File.Read(stream);
        foreach (Sf2Preset read in file.Presets)
        {
            Console.WriteLine($"preset {read.Bank}:{read.Preset} \"{read.Name}\", {read.Zones.Count} zone(s)");
            // Sample length in frames is SampleEnd minus SampleStart, e.g. a sample from 0 to
            // 44100 prints 44100 frames.
            foreach (Sf2Zone zone in read.Zones)
                Console.WriteLine($"  keys {zone.KeyLow}-{zone.KeyHigh}, velocities {zone.VelocityLow}-{zone.VelocityHigh}, root {zone.RootKey}, " +
                                  $"sample \"{zone.SampleName}\" {zone.SampleEnd - zone.SampleStart} frames at {zone.SampleRate} Hz");
        }
    }

    var web = SoundFontPreview.Web(sf2, InstrumentCategory.Piano);
    Console.WriteLine($"WebAudioFont preview: {SoundFontPreview.Bytes(web)} bytes{(SoundFontPreview.Thinned(web) ? " (thinned)" : "")}");
    return 0;
}
catch (IOException error) when (error is WavFormatException or Sf2FormatException)
{
    // Only the two format exceptions are caught; other I/O errors, such as a missing input file,
    // propagate out of the program.
    Console.Error.WriteLine(error.Message);
    return 1;
}
