using System;
using System.Threading.Tasks;
using IZ.Core.Contexts;
using Serilog;

namespace IZ.Core.Api;

/// <summary>An API class: each method returns its call as an <see cref="IZResult{T}"/>, run on the context's data as its caller.</summary>
public abstract class ZQueryBase : IHaveLogger
{
    protected ZQueryBase(IZContext context)
    {
        Context = context;
    }

    public IZContext Context { get; }

    public ILogger Log => Context.Log;

    protected IZResult<T> Result<T>(string name, Func<IZResult<T>, Task<T>> run) => new ZResult<T>(this, Context, name, run);
}
