namespace IZ.Core.Json;

/// <summary>How <see cref="ZJson"/> writes an object.</summary>
public class ZJsonSerializationOpts
{
    /// <summary>Leave out members that hold their type's default value.</summary>
    public bool IgnoreDefaults { get; set; }

    /// <summary>Leave out members that are null.</summary>
    public bool IgnoreNull { get; set; }

    public bool PrettyPrint { get; set; }

    /// <summary>Also write the members marked [ApiFormat] with this format.</summary>
    public string? ApiFormat { get; set; }
}
