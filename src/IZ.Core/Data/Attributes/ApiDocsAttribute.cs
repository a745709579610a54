using System;

namespace IZ.Core.Data.Attributes;

/// <summary>What an API method (or a class) does, as the documentation shows it.</summary>
[AttributeUsage(AttributeTargets.Method | AttributeTargets.Class)]
public sealed class ApiDocsAttribute : Attribute
{
    public ApiDocsAttribute(string description)
    {
        Description = description;
    }

    public string Description { get; }
}
