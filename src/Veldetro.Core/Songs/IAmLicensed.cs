namespace Veldetro.Core.Songs;

/// <summary>A work that carries a license and, optionally, its author's credit line.</summary>
public interface IAmLicensed
{
    License License { get; }

    string? AttributionLine { get; }

    LicenseGrant Grants() => LicenseGrants.Of(License);
}
