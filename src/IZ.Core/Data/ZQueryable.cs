/*
 * Wraps a LINQ query together with the context it belongs to. Each step returns a new wrapper over
 * the same context, so callers can chain Filter, Fetch and ThenFetch without changing earlier
 * objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using IZ.Core.Contexts;

namespace IZ.Core.Data;

/// <summary>An <see cref="IZQueryable{T}"/> over LINQ.</summary>
public class ZQueryable<T> : IZQueryable<T>
{
    public ZQueryable(IZContext context, IQueryable<T> query)
    {
        Context = context;
        Query = query;
    }

    public IZContext Context { get; }

    public IQueryable<T> Query { get; }

    /// <summary>
    /// The receiver keeps its unfiltered query; only the returned wrapper carries the Where.
    /// </summary>
    public IZQueryable<T> Filter(Expression<Func<T, bool>> predicate) => new ZQueryable<T>(Context, Query.Where(predicate));

    /// <summary>
    /// The returned wrapper keeps the same query; TFetched only records the fetched type, so
    /// ThenFetch can chain from it.
    /// </summary>
    public IZFetchQueryable<T, TFetched> Fetch<TFetched>(Expression<Func<T, IEnumerable<TFetched>>> navigation) =>
        new ZFetchQueryable<T, TFetched>(Context, Query);
}

/// <summary>A <see cref="ZQueryable{T}"/> after a fetch.</summary>
public class ZFetchQueryable<T, TFetched> : ZQueryable<T>, IZFetchQueryable<T, TFetched>
{
    public ZFetchQueryable(IZContext context, IQueryable<T> query) : base(context, query)
    {
    }

    public IZFetchQueryable<T, TNext> ThenFetch<TNext>(Expression<Func<TFetched, TNext>> navigation) =>
        new ZFetchQueryable<T, TNext>(Context, Query);
}
