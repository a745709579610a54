using IZ.Core.Contexts;

namespace IZ.Core.Data;

/// <summary>A stored model: a row with a string id, bound to the context it was loaded in.</summary>
public abstract class ModelId
{
    protected ModelId(string? id, IZContext? context)
    {
        Id = id!;
        Context = context!;
    }

    public string Id { get; set; }

    public IZContext Context { get; set; }
}
