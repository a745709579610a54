using System.IO;

namespace IZ.Core.Contexts;

/// <summary>The app's shipped resources: files under one directory, named by relative path.</summary>
public class ZAssets
{
    public ZAssets(string resourceDirectory)
    {
        ResourceDirectory = resourceDirectory;
    }

    public string ResourceDirectory { get; }

    /// <summary>The text of a resource, or null when it does not exist.</summary>
    public string? GetResourceText(string path)
    {
        string file = Path.Combine(ResourceDirectory, path);
        return File.Exists(file) ? File.ReadAllText(file) : null;
    }
}
