using System;
using System.Linq;
using System.Threading.Tasks;
using IZ.Core.Data;

namespace Veldetro.Core.Users.Installs;

/// <summary>One install an account has used, with its attribution.</summary>
public class UserInstall : ModelId
{
    public string UserId { get; set; } = "";

    public string ClientId { get; set; } = "";

    public string? GaClientId { get; set; }
    public string? Gclid { get; set; }
    public string? Campaign { get; set; }

    /// <summary>When the install was found to be the product's own traffic.</summary>
    public DateTime? InternalSince { get; set; }

    /// <summary>The stored install of this account and client, made when there is none; it becomes
    /// the account's <see cref="TuneUser.CurrentRequestInstall"/>.</summary>
    public static async Task<UserInstall> UpsertUserInstall(TuneUser user, Installation install)
    {
        UserInstall? stored = user.Context.Data.Rows<UserInstall>().FirstOrDefault(i => i.UserId == user.Id && i.ClientId == install.ClientId);
        if (stored == null)
        {
            stored = new UserInstall { UserId = user.Id, ClientId = install.ClientId, Context = user.Context };
            await user.Context.Data.AddAsync(stored);
        }
        user.CurrentRequestInstall = stored;
        return stored;
    }

    /// <summary>Takes the ids the client reports; true when any changed.</summary>
    public bool ApplyAttribution(InstallAttribution attribution)
    {
        bool changed = false;
        string? Take(string? current, string? reported)
        {
            if (string.IsNullOrWhiteSpace(reported) || reported == current) return current;
            changed = true;
            return reported;
        }
        GaClientId = Take(GaClientId, attribution.GaClientId);
        Gclid = Take(Gclid, attribution.Gclid);
        Campaign = Take(Campaign, attribution.Campaign);
        return changed;
    }

    /// <summary>Marks the install internal; true when it was not already.</summary>
    public bool MarkInternal()
    {
        if (InternalSince != null) return false;
        InternalSince = DateTime.UtcNow;
        return true;
    }
}
