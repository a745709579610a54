using IZ.Core.Data;

namespace Veldetro.Core.Users.Installs;

/// <summary>The analytics ids a client reports for its install: where it came from.</summary>
public class InstallAttribution : TransientObject
{
    /// <summary>The web analytics client id.</summary>
    public string? GaClientId { get; set; }

    /// <summary>The ad click id the install came through.</summary>
    public string? Gclid { get; set; }

    public string? Campaign { get; set; }
}
