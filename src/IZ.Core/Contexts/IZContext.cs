using IZ.Core.Analytics;
using IZ.Core.Auth;
using IZ.Core.Data;

namespace IZ.Core.Contexts;

/// <summary>The app as every class reaches it: settings, storage, data, log and identity.</summary>
public interface IZContext : IHaveLogger
{
    ZApp App { get; }

    /// <summary>The usage events; null where nothing is collected (the server).</summary>
    ZAnalytics? Analytics { get; }

    /// <summary>The data store.</summary>
    ZDataStore Data { get; }

    /// <summary>The stored rows of a model type, as a query.</summary>
    IZQueryable<T> QueryFor<T>() where T : ModelId;

    /// <summary>Who the calls made through this context come from.</summary>
    ZIdentity CurrentIdentity { get; set; }

    /// <summary>Builds API class <typeparamref name="T"/> on this context: its calls run as this context's caller, on its data.</summary>
    T BeginRequest<T>();

    /// <summary>A service the app registered; throws when there is none.</summary>
    T GetRequiredService<T>() where T : notnull;

    /// <summary>Reads JSON into objects; every model read is bound to this context.</summary>
    T DeserializeObject<T>(string json);
}
