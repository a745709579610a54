using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using IZ.Core.Contexts;
using Serilog;

namespace IZ.Core.Data.Seeds;

/// <summary>
/// Fills the store with the models a program ships with: every stub whose id is not stored yet is
/// added; stored ones are kept as they are.
/// </summary>
public abstract class DataSeed<TModel, TStub> where TModel : ModelId where TStub : DataStubId<TModel>
{
    public IZContext Context { get; private set; }

    protected ILogger Log => Context.Log;

    /// <summary>Whether a client builds the stubs itself rather than waiting for the server's rows.</summary>
    public virtual bool StubOnClient => false;

    /// <summary>True once the seed has run, so its stubs and models can be read.</summary>
    public bool IsStubbed { get; private set; }

    /// <summary>The seeded models by id, as stored.</summary>
    public Dictionary<string, TModel> Models { get; } = new();

    public async Task SeedAsync(IZContext context)
    {
        Context = context;
        await Exec();
        IsStubbed = true;
    }

    protected virtual IZQueryable<TModel> FetchQuery() => Context.QueryFor<TModel>();

    protected abstract Task<List<TStub>> GetStubs();

    protected virtual async Task Exec()
    {
        foreach (TModel model in await DataModelLoader.LoadDataModelsAsync(FetchQuery())) Models[model.Id] = model;
        TModel[] added = (await GetStubs()).Where(stub => !Models.ContainsKey(stub.Id)).Select(stub => stub.Data).ToArray();
        foreach (TModel model in added) Models[model.Id] = model;
        await Context.Data.AddAsync(added);
        await Context.Data.SaveAsync();
        Log.Information("[SEED] {type}: {added} added, {kept} kept", typeof(TModel).Name, added.Length, Models.Count - added.Length);
    }
}
