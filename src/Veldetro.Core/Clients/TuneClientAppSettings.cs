namespace Veldetro.Core.Clients;

/// <summary>The client app's settings: the public key browser notifications are signed with (none: no notifications).</summary>
public class TuneClientAppSettings
{
    public string? VapidPublicKey { get; set; }
}
