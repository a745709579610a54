using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using IZ.Core.Contexts;

namespace IZ.Core.Data;

/// <summary>A stored model: a row with a string id, bound to the context it was loaded in.</summary>
public abstract class ModelId
{
    protected ModelId()
    {
    }

    protected ModelId(string? id, IZContext? context)
    {
        Id = id!;
        Context = context!;
    }

    public string Id { get; set; }

    [JsonIgnore]
    public IZContext Context { get; set; }

    /// <summary>The stored rows of <typeparamref name="T"/> whose <paramref name="foreignKey"/> is
    /// <paramref name="id"/>; they also fill this model's <paramref name="navigation"/> list.</summary>
    public Task<T[]> ResolveArray<T>(string id, string navigation, string foreignKey) where T : ModelId
    {
        var key = typeof(T).GetProperty(foreignKey)!;
        T[] rows = Context.Data.Rows<T>().Where(row => Equals(key.GetValue(row), id)).ToArray();
        GetType().GetProperty(navigation)!.SetValue(this, rows.ToList());
        return Task.FromResult(rows);
    }

    /// <summary>The model this one names in its "<paramref name="navigation"/>Id" key, also set into
    /// <paramref name="navigation"/>; null without a key. A key that names no stored row throws
    /// <see cref="KeyNotFoundException"/> (see <see cref="DataModelLoader.Optional{T}"/>).</summary>
    protected Task<T?> ResolveLocalId<T>(string navigation) where T : ModelId
    {
        var property = GetType().GetProperty(navigation)!;
        if (property.GetValue(this) is T loaded) return Task.FromResult<T?>(loaded);
        if (GetType().GetProperty(navigation + "Id")!.GetValue(this) is not string id) return Task.FromResult<T?>(null);
        T? row = Context.Data.Find<T>(id);
        if (row == null) return Task.FromException<T?>(new KeyNotFoundException($"{typeof(T).Name} {id} not found"));
        property.SetValue(this, row);
        return Task.FromResult<T?>(row);
    }
}
