using System;
using System.Linq;
using IZ.Core.Analytics;
using IZ.Core.Auth;
using IZ.Core.Data;
using IZ.Core.Json;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace IZ.Core.Contexts;

/// <summary>A context over an app: what one caller (a program, a test, a request) works through.</summary>
public class ZContext : IZContext
{
    private readonly IServiceProvider _services;

    /// <summary>A context with its own scope of the app's services, in which it is the <see cref="IZContext"/>.</summary>
    public ZContext(ZApp app)
    {
        App = app;
        _services = app.Services.CreateScope().ServiceProvider;
        _services.GetRequiredService<ZContextAccessor>().Context = this;
    }

    public ZApp App { get; }

    public virtual ZAnalytics? Analytics => null;

    public ZDataStore Data => App.Data;

    public ILogger Log => App.Log;

    public IZQueryable<T> QueryFor<T>() where T : ModelId => new ZQueryable<T>(this, Data.Rows<T>().AsQueryable());

    public ZIdentity CurrentIdentity { get; set; } = ZIdentity.Anonymous;

    public T BeginRequest<T>() => ActivatorUtilities.CreateInstance<T>(_services, this);

    public T GetRequiredService<T>() where T : notnull => _services.GetRequiredService<T>();

    public T DeserializeObject<T>(string json) => ZJson.DeserializeObject<T>(json, this);
}
