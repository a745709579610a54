using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using IZ.Core.Contexts;

namespace IZ.Core.Data;

/// <summary>A query over stored models of one type, bound to the context that asked for it.</summary>
public interface IZQueryable<T>
{
    IZContext Context { get; }

    IQueryable<T> Query { get; }

    IZQueryable<T> Filter(Expression<Func<T, bool>> predicate);

    /// <summary>Loads a navigation list with the models. In memory, navigations are references
    /// already, so the query is kept as it is.</summary>
    IZFetchQueryable<T, TFetched> Fetch<TFetched>(Expression<Func<T, IEnumerable<TFetched>>> navigation);
}

/// <summary>A query that has fetched a navigation, so the navigation's own navigations can follow.</summary>
public interface IZFetchQueryable<T, TFetched> : IZQueryable<T>
{
    IZFetchQueryable<T, TNext> ThenFetch<TNext>(Expression<Func<TFetched, TNext>> navigation);
}
