namespace Veldetro.Core.Notifications;

/// <summary>A browser's push subscription (its endpoint and keys).</summary>
public class BrowserPushRegistration {
	public string Endpoint { get; set; } = "";
	public string P256dh { get; set; } = "";
	public string Auth { get; set; } = "";
}

/// <summary>Whether the musician's notifications are on.</summary>
public record PushStatus(bool Subscribed);
