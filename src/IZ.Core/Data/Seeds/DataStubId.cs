namespace IZ.Core.Data.Seeds;

/// <summary>A model a seed stores under a fixed id.</summary>
public abstract class DataStubId<T> where T : ModelId
{
    protected DataStubId(string id, T data)
    {
        Id = id;
        Data = data;
    }

    public string Id { get; }

    public T Data { get; }
}
