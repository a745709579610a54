using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace IZ.Core.Data;

/// <summary>
/// The in-memory data store: one table of rows per model type, keyed by id. Adding a model adds the
/// models it holds in its navigation properties too; saving adds the ones that were hung on stored
/// models since.
/// </summary>
public class ZDataStore
{
    private readonly Dictionary<Type, Dictionary<string, ModelId>> _tables = new();
    private readonly object _lock = new();
    private bool _changed;

    public Task AddAsync<T>(params T[] models) where T : ModelId
    {
        lock (_lock)
        {
            var seen = new HashSet<object>(ReferenceEqualityComparer.Instance);
            foreach (T model in models) Attach(model, seen);
        }
        return Task.CompletedTask;
    }

    public Task RemoveAsync<T>(params T[] models) where T : ModelId
    {
        lock (_lock)
            foreach (T model in models)
                if (_tables.TryGetValue(model.GetType(), out var table) && table.Remove(model.Id)) _changed = true;
        return Task.CompletedTask;
    }

    /// <summary>Stores the models reachable from stored ones that are not stored yet; returns how many.</summary>
    public Task<int> SaveAsync()
    {
        lock (_lock)
        {
            int before = _tables.Values.Sum(t => t.Count);
            var seen = new HashSet<object>(ReferenceEqualityComparer.Instance);
            foreach (ModelId model in _tables.Values.SelectMany(t => t.Values).ToList()) Attach(model, seen);
            _changed = false;
            return Task.FromResult(_tables.Values.Sum(t => t.Count) - before);
        }
    }

    /// <summary>Saves when rows were added or removed since the last save.</summary>
    public Task<int> SaveIfNeededAsync() => _changed ? SaveAsync() : Task.FromResult(0);

    /// <summary>Every stored row of <typeparamref name="T"/> or a type derived from it.</summary>
    public IEnumerable<T> Rows<T>() where T : ModelId
    {
        List<T> rows;
        lock (_lock)
            rows = _tables.Where(t => typeof(T).IsAssignableFrom(t.Key)).SelectMany(t => t.Value.Values).Cast<T>().ToList();
        return rows;
    }

    public T? Find<T>(string id) where T : ModelId => Rows<T>().FirstOrDefault(row => row.Id == id);

    private void Attach(ModelId model, HashSet<object> seen)
    {
        if (!seen.Add(model)) return;
        model.Id ??= Guid.NewGuid().ToString("N");
        if (!_tables.TryGetValue(model.GetType(), out var table)) _tables[model.GetType()] = table = new();
        if (!table.TryGetValue(model.Id, out var stored) || !ReferenceEquals(stored, model))
        {
            table[model.Id] = model;
            _changed = true;
        }
        foreach (var property in model.GetType().GetProperties())
        {
            if (property.GetIndexParameters().Length > 0 || property.Name == nameof(ModelId.Context)) continue;
            switch (property.GetValue(model))
            {
                case ModelId child:
                    child.Context ??= model.Context;
                    Attach(child, seen);
                    break;
                case IEnumerable children and not string:
                    foreach (ModelId item in children.OfType<ModelId>())
                    {
                        item.Context ??= model.Context;
                        Attach(item, seen);
                    }
                    break;
            }
        }
    }
}
