using System;

namespace IZ.Core.Data.Attributes;

/// <summary>A database index over the named columns of a model's table.</summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class ApiIndexAttribute : Attribute
{
    public ApiIndexAttribute(params string[] columns)
    {
        Columns = columns;
    }

    public string[] Columns { get; }

    public bool IsUnique { get; set; }
}
