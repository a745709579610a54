using System;
using System.Threading.Tasks;
using IZ.Core.Auth;
using IZ.Core.Contexts;
using IZ.Core.Data;
using Veldetro.Core.Users;

namespace Veldetro.Core.Auth;

/// <summary>The caller's right to change what others see, checked against the stored account (a role
/// taken away counts at once, whatever the session's token still claims).</summary>
public class TuneEditorAccess
{
    private TuneEditorAccess(string userId)
    {
        UserId = userId;
    }

    public string UserId { get; }

    public static async Task<TuneEditorAccess> RequireAdmin(IZContext context)
    {
        string userId = ZContexts.CheckCurrentUserId(context, null);
        TuneUser user = await DataModelLoader.LoadRequiredModelId<TuneUser>(context, userId, true);
        if (user.Role < ZUserRole.Admin) throw new UnauthorizedAccessException("Only an administrator may do this.");
        return new TuneEditorAccess(userId);
    }
}
