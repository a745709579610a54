using System;

namespace IZ.Core.Data.Attributes;

/// <summary>A member that is read from input but never written to output.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class OutputIgnoreAttribute : Attribute
{
}
