using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using IZ.Core.Contexts;
using IZ.Core.Json;

namespace IZ.Core.Data;

/// <summary>Runs queries against the data store.</summary>
public static class DataModelLoader
{
    public static Task<List<T>> LoadDataModelsAsync<T>(IZQueryable<T> query) => Task.FromResult(query.Query.ToList());

    public static Task<int> LoadCountAsync<T>(IZQueryable<T> query) => Task.FromResult(query.Query.Count());

    public static IZQueryable<T> Filter<T>(IZQueryable<T> query, Expression<Func<T, bool>> predicate) => query.Filter(predicate);

    /// <summary>The stored model with the id; throws <see cref="KeyNotFoundException"/> when there is none.
    /// With <paramref name="noTracking"/>, a detached copy: changing it changes nothing stored.</summary>
    public static Task<T> LoadRequiredModelId<T>(IZContext context, string id, bool noTracking) where T : ModelId
    {
        T? model = context.Data.Find<T>(id);
        if (model == null) return Task.FromException<T>(new KeyNotFoundException($"{typeof(T).Name} {id} not found"));
        return Task.FromResult(noTracking ? (T)ZJson.DeserializeObject(ZJson.SerializeObject(model), model.GetType(), context) : model);
    }

    /// <summary>The task's model, or null when it names a model that is not stored.</summary>
    public static async Task<T?> Optional<T>(this Task<T> task) where T : class
    {
        try
        {
            return await task;
        }
        catch (KeyNotFoundException)
        {
            return null;
        }
    }
}
