/*
 * Builds test contexts whose resource directory is a fresh copy of the shipped Resources folder,
 * so a test can write or delete resources freely. Create copies the folder first, then builds ZApp
 * with local URLs, a default Serilog logger and any extra service registrations.
 */
using System;
using System.IO;
using IZ.Core.Contexts;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Veldetro.Core.Tests;

/// <summary>A context over a copy of the shipped resources, as a program builds one.</summary>
internal static class TestApp
{
    public static ZContext Create(Action<IServiceCollection>? services = null)
    {
        // A new GUID per call gives each context its own directory.
        string resources = Path.Combine(Path.GetTempPath(), "chordzy-" + Guid.NewGuid().ToString("N"));
        CopyDirectory(Path.Combine(AppContext.BaseDirectory, "Resources"), resources);
        var app = new ZApp("http://localhost:5000", "http://localhost:5000/api", resources, new LoggerConfiguration().CreateLogger(), services);
        return new ZContext(app);
    }

    /// <summary>
    /// Copies the files first, then recurses into each subdirectory.
    /// </summary>
    static void CopyDirectory(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (string file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
        foreach (string directory in Directory.GetDirectories(from)) CopyDirectory(directory, Path.Combine(to, Path.GetFileName(directory)));
    }
}
