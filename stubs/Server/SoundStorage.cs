// Stand-in for the server's sound storage: .sf2 files in one folder, by name. The catalogue's source banks
// are found there under their FileName; built instruments are written there under their file id.
using System.IO;

namespace Veldetro.Core.Synths;

public class SoundStorage
{
    public SoundStorage(string directory)
    {
        Directory = directory;
    }

    public string Directory { get; }

    public string PathOf(string name) => Path.Combine(Directory, name + ".sf2");
}
