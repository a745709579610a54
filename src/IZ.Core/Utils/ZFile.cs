using System.IO;
using System.Threading.Tasks;

namespace IZ.Core.Utils;

/// <summary>Whole-file text reads and writes.</summary>
public static class ZFile
{
    public static Task<string> ReadAllTextAsync(string path) => File.ReadAllTextAsync(path);

    /// <summary>Writes the file, creating its directory when it is missing.</summary>
    public static Task WriteAllTextAsync(string path, string text)
    {
        CreateDirectoryOf(path);
        return File.WriteAllTextAsync(path, text);
    }

    /// <summary>Writes the file, creating its directory when it is missing.</summary>
    public static Task WriteAllBytesAsync(string path, byte[] bytes)
    {
        CreateDirectoryOf(path);
        return File.WriteAllBytesAsync(path, bytes);
    }

    private static void CreateDirectoryOf(string path)
    {
        string? directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
    }
}
