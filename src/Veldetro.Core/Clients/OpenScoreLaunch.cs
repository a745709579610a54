using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using IZ.Core.Contexts;
using Veldetro.Core.Songs.Scores;

namespace Veldetro.Core.Clients;

/// <summary>A launch that opens a score file for preview: --open-score=PATH (a MusicXML file).</summary>
public class OpenScoreLaunch
{
    public const string Argument = "--open-score=";
    public static readonly string[] Extensions = { ".musicxml", ".xml" };

    private OpenScoreLaunch(string path)
    {
        Path = path;
    }

    public string Path { get; }

    /// <summary>The file the launch names, or null.</summary>
    public static string? FindArgument(string[] args) =>
        args.FirstOrDefault(a => a.StartsWith(Argument, StringComparison.Ordinal))?[Argument.Length..];

    /// <summary>The launch; null, with the reason, when the file is missing or not a MusicXML file.</summary>
    public static OpenScoreLaunch? Parse(string[] args, out string rejection)
    {
        rejection = "";
        var file = FindArgument(args);
        if (string.IsNullOrWhiteSpace(file))
        {
            rejection = "no file named";
            return null;
        }
        if (!Extensions.Contains(System.IO.Path.GetExtension(file).ToLowerInvariant()))
        {
            rejection = "not a MusicXML file";
            return null;
        }
        if (!File.Exists(file))
        {
            rejection = "no such file";
            return null;
        }
        return new OpenScoreLaunch(System.IO.Path.GetFullPath(file));
    }

    /// <summary>Reads the score; <see cref="FormatException"/> when the file is not a readable score.</summary>
    public async Task<Score> Import(IZContext context)
    {
        var score = MusicXmlReader.Read(await File.ReadAllTextAsync(Path), System.IO.Path.GetFileNameWithoutExtension(Path));
        context.Log.Information("[OPEN-SCORE] read {file}: {title}, {parts} parts", Path, score.Title, score.Parts.Count);
        return score;
    }
}
