/*
 * Wraps one API call so that its access rule is checked each time it is executed, then runs the
 * call's delegate with this result as its argument.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using IZ.Core.Auth;
using IZ.Core.Contexts;

namespace IZ.Core.Api;

/// <summary>The <see cref="IZResult{T}"/> of an API class's method.</summary>
public class ZResult<T> : IZResult<T>
{
    private readonly object _api;
    private readonly IZContext _context;
    private readonly Func<IZResult<T>, Task<T>> _run;

    public ZResult(object api, IZContext context, string name, Func<IZResult<T>, Task<T>> run)
    {
        _api = api;
        _context = context;
        _run = run;
        Name = name;
    }

    public string Name { get; }

    public string? Format { get; private set; }

    public async Task<T> Execute(string? format = null)
    {
        Format = format;
        // The attribute on the method named Name wins; only without one does the class's own
        // attribute apply, and with neither the call runs unchecked.
        ApiAuthorizeAttribute? rule = _api.GetType().GetMethod(Name)?.GetCustomAttribute<ApiAuthorizeAttribute>()
                                      ?? _api.GetType().GetCustomAttribute<ApiAuthorizeAttribute>();
        if (rule != null && rule.Policy != ZPolicy.None)
        {
            if (!ZContexts.IsLoggedIn(_context))
                throw new UnauthorizedAccessException($"{Name} needs a signed-in account.");
            // Any other policy except None needs only a signed-in caller; Admin also needs a role
            // at or above Admin.
            if (rule.Policy == ZPolicy.Admin && ZContexts.CurrentUserRole(_context) < ZUserRole.Admin)
                throw new UnauthorizedAccessException($"{Name} needs an administrator.");
        }
        return await _run(this);
    }
}
