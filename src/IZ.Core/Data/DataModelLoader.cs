using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace IZ.Core.Data;

/// <summary>Runs queries against the data store.</summary>
public static class DataModelLoader
{
    public static Task<List<T>> LoadDataModelsAsync<T>(IZQueryable<T> query) => Task.FromResult(query.Query.ToList());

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
