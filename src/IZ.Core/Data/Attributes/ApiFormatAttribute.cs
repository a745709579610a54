using System;

namespace IZ.Core.Data.Attributes;

/// <summary>A member that the API writes only when the caller asks for its format (by default, any format).</summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Method)]
public sealed class ApiFormatAttribute : Attribute
{
    public ApiFormatAttribute(string format = "")
    {
        Format = format;
    }

    public string Format { get; }
}
