namespace Veldetro.Core.Songs;

/// <summary>A license in plain words: its name, what one may do, what one must do, and the credit line.</summary>
public sealed record LicenseDescription(string Name, string May, string? Must, string? Credit);
