using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using IZ.Core.Auth;
using IZ.Core.Data;
using IZ.Core.Data.Attributes;
using Veldetro.Core.Users.Installs;
using Veldetro.Core.Users.Instruments;

namespace Veldetro.Core.Users;

/// <summary>An account.</summary>
public class TuneUser : ModelId
{
    public string Username { get; set; } = "";

    public string? Email { get; set; }

    public ZUserRole Role { get; set; }

    [OutputIgnore]
    public TuneUserFlag Flags { get; set; }

    /// <summary>The flags as their number.</summary>
    [NotMapped]
    public ulong FlagVal
    {
        get => (ulong)Flags;
        set => Flags = (TuneUserFlag)value;
    }

    /// <summary>The keyboards the musician plays.</summary>
    public List<UserInstrument> Instruments { get; set; } = new();

    public List<UserOnboarding> Onboardings { get; set; } = new();

    public List<UserLesson> Lessons { get; set; } = new();

    public Veldetro.Core.Engagement.UserStats Stats { get; set; } = new();

    /// <summary>The browser the musician gets notifications in, when they turned them on.</summary>
    public Veldetro.Core.Notifications.BrowserPushRegistration? BrowserPush { get; set; }

    /// <summary>The install the current request comes from, once known.</summary>
    [NotMapped]
    public UserInstall? CurrentRequestInstall { get; set; }

    /// <summary>The account as a reply carries it: the server's later changes to its fields do not show in the copy.</summary>
    public TuneUser Copy() => (TuneUser)MemberwiseClone();
}
