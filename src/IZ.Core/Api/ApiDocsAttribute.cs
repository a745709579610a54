using System;

namespace IZ.Core.Api;

/// <summary>What an API method does, as the API's documentation shows it.</summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class ApiDocsAttribute : Attribute
{
    public ApiDocsAttribute(string description)
    {
        Description = description;
    }

    public string Description { get; }
}
