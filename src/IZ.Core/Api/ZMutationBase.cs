using System;
using System.Threading.Tasks;
using IZ.Core.Contexts;
using Serilog;

namespace IZ.Core.Api;

/// <summary>An API class whose methods change data; each method returns its call as an <see cref="IZResult{T}"/>.</summary>
public abstract class ZMutationBase : IHaveLogger
{
    protected ZMutationBase(IZContext context)
    {
        Context = context;
    }

    public IZContext Context { get; }

    public ILogger Log => Context.Log;

    protected IZResult<T> Result<T>(string name, Func<IZResult<T>, Task<T>> run) => new ZResult<T>(this, Context, name, run);
}
