using System;
using IZ.Core.Data;

namespace Veldetro.Core.Auth;

/// <summary>Where a download sign-up stands.</summary>
public class DownloadSignupResult : TransientObject
{
    public string Email { get; set; } = "";

    /// <summary>Sent, Pending, Completed or Expired.</summary>
    public string Status { get; set; } = "";

    public DateTime ExpiresAt { get; set; }

    public string? Next { get; set; }
}
