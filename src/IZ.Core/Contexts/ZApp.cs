using System;
using System.Diagnostics;
using IZ.Core.Data;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace IZ.Core.Contexts;

/// <summary>The app behind every context: its addresses, its storage, its data store and its log.</summary>
public class ZApp
{
    /// <param name="services">Registers the services (sign-in, billing, seeds, ...) the app's contexts hand out.</param>
    public ZApp(string url, string apiUrl, string resourceDirectory, ILogger log, Action<IServiceCollection>? services = null)
    {
        Url = url;
        ApiUrl = apiUrl;
        Storage = new ZStorage(new ZAssets(resourceDirectory));
        Log = log;
        ServiceCollection collection = new();
        collection.AddScoped<ZContextAccessor>();
        collection.AddScoped<IZContext>(scope => scope.GetRequiredService<ZContextAccessor>().Context);
        services?.Invoke(collection);
        Services = collection.BuildServiceProvider();
    }

    public string Url { get; }

    public string ApiUrl { get; }

    /// <summary>The program's own settings, of its own type.</summary>
    public object? Settings { get; init; }

    public ZStorage Storage { get; }

    public ZDataStore Data { get; } = new();

    public ILogger Log { get; }

    /// <summary>How long the app has been in use (stopped while it is paused).</summary>
    public Stopwatch Uptimer { get; } = Stopwatch.StartNew();

    public IServiceProvider Services { get; }
}
