using System;
using IZ.Core.Auth;

namespace IZ.Core.Api;

/// <summary>An API method (or every method of a class) that only callers passing the policy may run.</summary>
[AttributeUsage(AttributeTargets.Method | AttributeTargets.Class)]
public sealed class ApiAuthorizeAttribute : Attribute
{
    public ApiAuthorizeAttribute(ZPolicy policy = ZPolicy.User)
    {
        Policy = policy;
    }

    public ZPolicy Policy { get; }
}
