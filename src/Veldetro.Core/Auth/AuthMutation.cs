using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Security.Authentication;
using System.Threading.Tasks;
using IZ.Core.Api;
using IZ.Core.Auth;
using IZ.Core.Auth.Args;
using IZ.Core.Contexts;
using IZ.Core.Data;
using IZ.Core.Data.Attributes;
using IZ.Core.Exceptions;
using Veldetro.Core.Payments;
using Veldetro.Core.Shell;
using Veldetro.Core.Users;
using Veldetro.Core.Users.Installs;

namespace Veldetro.Core.Auth;

/// <summary>
/// Authentication and account mutations. Each one runs its work inside Result under its own method
/// name.
/// </summary>
public class AuthMutation : ZMutationBase
{
   /// <summary>
   /// This is the upper bound that SetUserRole enforces on the requested role.
   /// </summary>
   public const ZUserRole MaxAssignableRole = ZUserRole.Subscriber;
   /// <summary>
   /// This limit is counted in characters of the uploaded text, not in bytes.
   /// </summary>
   public const int MaxLogFileLength = 5_000_000;

   public AuthMutation(IZContext context) : base(context)
   {
   }

   [ApiDocs("Renew an established session using its signed access token and reusable refresh grant")]
   public IZResult<TuneSession> RenewSession(
      [MaxLength(2_000)]
      string accessToken,
      [MaxLength(100)]
      string refreshToken)
   {
      // Renewal returns the authenticator's session directly and does not run AddInstall.
      return Result<TuneSession>(
         nameof(RenewSession),
         set => Context.GetRequiredService<ITuneAuthenticator>().RenewSession(
            accessToken, refreshToken));
   }

   public IZResult<TuneSession> Login(
      LoginArgs args, Installation? install = null,
      InstallAttribution? attribution = null)
   {
      return Result<TuneSession>(
         nameof(Login),
         async set =>
         {
            TuneSession session = await Context.GetRequiredService<ITuneAuthenticator>()
               .Login(args, install);

            // The install is attached to the session that was just created, not to the caller's
            // current identity.
            return await AddInstall(Context, install, session, attribution);
         });
   }

   [ApiAuthorize]
   public IZResult<TuneSession> Logout(Installation? install = null)
   {
      return Result<TuneSession>(
         nameof(Logout),
         async set =>
            await Context.GetRequiredService<ITuneAuthenticator>().Logout(install));
   }

   public IZResult<TuneSession> SignUp(
      SignUpArgs args, Installation? install = null,
      InstallAttribution? attribution = null,
      string? termsVersion = null,
      bool? termsAccepted = null,
      string? next = null)
   {
      return Result<TuneSession>(
         nameof(SignUp),
         async set =>
         {
            TuneSession session = await Context.GetRequiredService<ITuneAuthenticator>()
               .SignUp(args, install, termsVersion, termsAccepted, next);

            return await AddInstall(Context, install, session, attribution);
         });
   }

   [ApiAuthorize(policy: ZPolicy.None)]
   public IZResult<DownloadSignupResult> RequestDownloadSignup(DownloadSignupRequest request)
   {
      return Result<DownloadSignupResult>(
         nameof(RequestDownloadSignup),
         set => Context.GetRequiredService<ITuneAuthenticator>().RequestDownloadSignup(request));
   }

   [ApiAuthorize(policy: ZPolicy.None)]
   public IZResult<DownloadSignupResult> ResendDownloadSignup(DownloadSignupRequest request)
   {
      return Result<DownloadSignupResult>(
         nameof(ResendDownloadSignup),
         set => Context.GetRequiredService<ITuneAuthenticator>().RequestDownloadSignup(request, resend: true));
   }

   [ApiAuthorize(policy: ZPolicy.None)]
   public IZResult<string> SignupTermsVersion()
   {
      return Result<string>(nameof(SignupTermsVersion), set =>
         Context.GetRequiredService<ITuneAuthenticator>().SignupTermsVersion());
   }

   [ApiAuthorize(policy: ZPolicy.None)]
   public IZResult<DownloadSignupResult> InspectDownloadSignup(DownloadSignupCapability request)
   {
      return Result<DownloadSignupResult>(nameof(InspectDownloadSignup), set =>
         Context.GetRequiredService<ITuneAuthenticator>().InspectDownloadSignup(request));
   }

   [ApiAuthorize(policy: ZPolicy.None)]
   public IZResult<TuneSession> CompleteDownloadSignup(
      DownloadSignupCompletion request,
      Installation? install = null,
      InstallAttribution? attribution = null)
   {
      return Result<TuneSession>(
         nameof(CompleteDownloadSignup),
         async set =>
         {
            TuneSession session = await Context.GetRequiredService<ITuneAuthenticator>()
               .CompleteDownloadSignup(request);

            return await AddInstall(Context, install, session, attribution);
         });
   }

   [ApiAuthorize]
   public IZResult<TuneUser> UserChangeName(ChangeUsernameArgs args)
   {
      return Result<TuneUser>(
         nameof(UserChangeName),
         set => Context.GetRequiredService<ITuneAuthenticator>().ChangeUsername(args));
   }

   /// <summary>
   /// Changes a password. Send `currentPassword` when you know it and are signed in: that
   /// needs no emailed code, and the account is checked against the session itself, so it
   /// cannot reach another user. Leave it empty for a forgotten password: the first call
   /// (no token) emails the reset link and changes nothing, and the second (with the
   /// emailed token) sets the password.
   /// </summary>
   [ApiDocs(
      "Reset a forgotten password (no currentPassword: request the email, or complete it with "
      + "its token), or, signed in, change your own password by also sending the current one")]
   public IZResult<TuneUser> UserChangePassword(ChangePasswordArgs args, string? currentPassword = null)
   {
      return Result<TuneUser>(
         nameof(UserChangePassword),
         set => currentPassword == null
            ? Context.GetRequiredService<ITuneAuthenticator>().ChangePassword(args)
            : Context.GetRequiredService<ITuneAuthenticator>().ChangeOwnPassword(args, currentPassword));
   }

   public IZResult<TuneUser> UserVerify(VerifyUserCodeArgs args, string? next = null)
   {
      return Result<TuneUser>(
         nameof(UserVerify),
         set => Context.GetRequiredService<ITuneAuthenticator>().Verify(args, next));
   }

   public IZResult<TuneUser> CurrentUser(Installation? install = null)
   {
      return Result<TuneUser>(
            nameof(CurrentUser),
            async set => (await AddInstall(Context, install)).User);
   }

   [ApiAuthorize(ZPolicy.Admin)]
   public IZResult<TuneUser> MigrateUser(string oldUserId, string newUserId)
   {
      return Result<TuneUser>(
         nameof(MigrateUser),
         async set =>
         {
            ITuneAuthenticator auth = Context.GetRequiredService<ITuneAuthenticator>();
            TuneUser oldUser =
               await DataModelLoader.LoadRequiredModelId<TuneUser>(Context, oldUserId, true);
            TuneUser newUser =
               await DataModelLoader.LoadRequiredModelId<TuneUser>(Context, newUserId, true);

            return await auth.MigrateUser(oldUser, newUser);
         });
   }

   [ApiAuthorize(ZPolicy.Admin)]
   [ApiDocs(
      "Grant (author: true) or revoke page authorship for one account. `expectedFlagVal` "
      + "is that account's current flagVal, as read a moment ago; a stale value is "
      + "refused so two administrators cannot silently undo each other. A revoked author "
      + "loses editor access on their next request")]
   public IZResult<TuneUser> SetUserAuthor(
      string userId, bool author, ulong expectedFlagVal, string? reason = null)
   {
      return Result<TuneUser>(nameof(SetUserAuthor), async set =>
         await SetServerFlag(userId, TuneUserFlag.Author, author, expectedFlagVal, reason));
   }

   /// <summary>
   /// Sets or clears any server-owned flag (`Author` or `Internal`) by name. The general
   /// form of `SetUserAuthor`, which always means `Author`. An account this considers
   /// internal keeps its product traffic out of every learner-count series (see
   /// `ExcludesInstall`).
   /// </summary>
   [ApiAuthorize(ZPolicy.Admin)]
   [ApiDocs(
      "Set (on: true) or clear one server-owned flag on one account: `Author` (may write "
      + "page drafts) or `Internal` (the product's own traffic, kept out of GA, the "
      + "warehouse and Datadog's learner series). `expectedFlagVal` is that account's "
      + "current flagVal, as read a moment ago; a stale value is refused so two "
      + "administrators cannot silently undo each other")]
   public IZResult<TuneUser> SetUserServerFlag(
      string userId, string flag, bool on, ulong expectedFlagVal, string? reason = null)
   {
      return Result<TuneUser>(nameof(SetUserServerFlag), async set =>
         await SetServerFlag(
            userId, ParseServerFlag(flag), on, expectedFlagVal, reason));
   }

   /// <summary>
   /// Reads a flag name back into a `TuneUserFlag`, refusing a name that is not one of
   /// the server-owned flags (which also keeps a caller from reaching the product's other
   /// flag bits through this mutation). `TryParse` alone accepts a comma-separated name
   /// list as several flags OR'd together without any of them being defined on its own.
   /// </summary>
   internal TuneUserFlag ParseServerFlag(string flag)
   {
      // These are the only bits this mutation may touch.
      const TuneUserFlag MaskBits =
         TuneUserFlag.Author | TuneUserFlag.Internal;

      // TryParse also accepts "Author, Internal" and numeric strings. IsDefined refuses the
      // combined value, and the mask refuses any other defined flag. None is refused outright,
      // while "author" parses to Author.
      if (!Enum.TryParse<TuneUserFlag>(flag?.Trim(), ignoreCase: true, out TuneUserFlag value)
         || value == TuneUserFlag.None
         || !Enum.IsDefined(typeof(TuneUserFlag), value)
         || (MaskBits & value) != value)
      {
         throw new ParameterZException(
            Context, $"'{flag}' is not a server-owned flag (Author or Internal).", null);
      }

      return value;
   }

   private async Task<TuneUser> SetServerFlag(
      string userId, TuneUserFlag flag, bool on, ulong expectedFlagVal, string? reason)
   {
      // The admin check gives the acting admin's id for the log line.
      TuneEditorAccess access = await TuneEditorAccess.RequireAdmin(Context);
      TuneUser user =
         await DataModelLoader.LoadRequiredModelId<TuneUser>(Context, userId, false);

      // A stale expectedFlagVal means the account changed since the caller read it; refuse
      // rather than overwrite that change.
      if (user.FlagVal != expectedFlagVal)
      {
         throw new ParameterZException(
            Context,
            $"{user.Username}'s permissions changed since you read them; re-read the account "
            + "and try again.",
            null);
      }

      // on sets the bit and off clears it. A request that changes nothing is not saved but is
      // still logged.
      TuneUserFlag updated = on
         ? user.Flags | flag
         : user.Flags & ~flag;
      if (updated != user.Flags)
      {
         user.Flags = updated;
         await Context.Data.SaveAsync();
      }

      ZContexts.Information(
         Log, "[AUTH] {flag} {granted} for {user} by {admin}: {reason}",
         flag, on, user.Id, access.UserId, reason ?? "no reason given");

      return user;
   }

   /// <summary>
   /// Sets one account's role to `Unconfirmed`, `User` or `Subscriber`. Only an administrator
   /// may do this, never on their own account, and an account whose role is above
   /// `Subscriber` is left alone. Granting `User` this way skips the emailed verification code.
   /// </summary>
   [ApiAuthorize(ZPolicy.Admin)]
   [ApiDocs(
      "Set one account's role (Unconfirmed, User or Subscriber). Moderator and Admin cannot "
      + "be granted or taken away here, and an administrator cannot change their own role. "
      + "Moves an account to User without the emailed verification code")]
   public IZResult<TuneUser> SetUserRole(string userId, ZUserRole role, string? reason = null)
   {
      return Result<TuneUser>(nameof(SetUserRole), async set =>
      {
         TuneEditorAccess access = await TuneEditorAccess.RequireAdmin(Context);

         // Only roles from Unconfirmed through Subscriber are accepted, so asking for Moderator is
         // refused.
         if (role > MaxAssignableRole || role < ZUserRole.Unconfirmed)
         {
            throw new ParameterZException(
               Context, $"The role {role} cannot be assigned here.", null);
         }

         // Checked from the ids alone, before the account is loaded.
         if (userId == access.UserId)
         {
            throw new ParameterZException(Context, "You cannot change your own role.", null);
         }

         TuneUser user = await DataModelLoader.LoadRequiredModelId<TuneUser>(Context, userId, true);
         // An account already above Subscriber cannot be demoted through this mutation.
         if (user.Role > ZUserRole.Subscriber)
         {
            throw new ParameterZException(
               Context, $"{user.Username}'s role cannot be changed here.", null);
         }

         TuneUser updated = await Context.GetRequiredService<ITuneAuthenticator>()
            .SetUserRole(new ChangeUserRoleArgs { UserId = userId, Role = role });

         ZContexts.Information(
            Log, "[AUTH] role {role} for {user} by {admin}: {reason}",
            role, updated.Id, access.UserId, reason ?? "no reason given");

         return updated;
      });
   }

   public static async Task<TuneSession> AddInstall(
      IZContext context, Installation? install, TuneSession? session = null,
      InstallAttribution? attribution = null)
   {
      // An identity is always required. An install is optional, but one with a blank ClientId is
      // refused.
      if (context.CurrentIdentity == null)
         throw new InvalidOperationException("CurrentIdentity is null");
      if (install != null && string.IsNullOrWhiteSpace(install.ClientId))
         throw new AuthenticationException("Installation.ClientId must be nonempty");

      // When no session is passed, the identity's session is used, and a missing one throws.
      session ??= context.CurrentIdentity.UserSession as TuneSession ?? throw
         new AuthenticationException(
            "Missing user session " + context.CurrentIdentity.SessionId + " from " +
            context.CurrentIdentity.GetType().Name);

      if (install != null)
      {
         // The upsert runs before the attribution and internal marker are applied to the returned
         // install.
         session.Install =
            await UserInstall.UpsertUserInstall(session.User, install);

         // Apply the client's attribution ids. Only persist when something actually changed.
         bool changed = attribution != null && session.Install.ApplyAttribution(attribution);

         // MarkInternal only runs for excluded traffic, and its result counts as a change.
         if (ExcludesInstall(context, session.User) && session.Install.MarkInternal())
         {
            changed = true;
         }

         if (changed)
         {
            await context.Data.SaveAsync();
         }
      }

      return session;
   }

   /// <summary>
   /// Vendor-neutral traffic type for observability, so Datadog, GA4 and the warehouse
   /// all agree on what counts as internal testing.
   /// </summary>
   public static string TrafficType(IZContext context, TuneUser? user)
   {
      // Staff traffic, internal. A trusted client's claim is no proof when the client runs on the
      // user's own machine (the unpaid tester path), so the stored user is checked as well: an
      // account carrying an editor role or the Internal flag stays testing traffic however the
      // token was minted.
      if ((user != null && user.Role >= ZUserRole.Moderator) ||
          (user != null && user.Flags.HasFlag(TuneUserFlag.Internal)))
      {
         return "internal";
      }

      // The claim is trusted only when it is one of these three values. Anything else falls
      // through to external when there is an identity, or unknown when there is none.
      string? claim = context.CurrentIdentity?.Principal.FindFirst("chordzy:traffic_type")?.Value;
      if (claim is "internal" or "external" or "unknown")
         return claim;

      return context.CurrentIdentity != null ? "external" : "unknown";
   }

   /// <summary>
   /// True when this request is known to be testing traffic, and everything recording what
   /// learners do (GA, the warehouse, Datadog's learner and revenue series) should skip it:
   /// `TrafficType` says internal, or the identity carries the test-traffic claim. A request
   /// with no identity at all does not qualify.
   /// </summary>
   public static bool ExcludesInstall(IZContext context, TuneUser? user)
   {
      // Internal traffic, whether by role, by flag or by claim, is always excluded.
      if (TrafficType(context, user) == "internal")
         return true;

      // The identity may carry the test-traffic claim even when neither the account nor the
      // traffic-type claim marks it internal.
      return context.CurrentIdentity?.Principal.HasClaim(
         claim => claim.Type == "chordzy:test_traffic") ?? false;
   }

   /// <summary>
   /// The traffic type Datadog, GA4 and the warehouse should attribute this request to:
   /// internal for excluded requests and for accounts whose install is marked internal,
   /// external only when the identity claims it, and unknown otherwise.
   /// </summary>
   public static string MetricTrafficType(IZContext context, TuneUser? user)
   {
      // Once an install exists, its marker stands for the account even when this request
      // resolved the account by email and the token carried no tag at all (the marker is
      // how an account that is always editor traffic does not depend on a client minting
      // its tokens tagged).
      if (ExcludesInstall(context, user)
         || user?.CurrentRequestInstall?.InternalSince != null
         || LoadedInstallIsInternal(context))
      {
         return "internal";
      }

      // Unlike TrafficType, an identity with no claim gives "unknown" here, not "external". An
      // "internal" claim was already caught through ExcludesInstall.
      string? claim = context.CurrentIdentity?.Principal
         .FindFirst("chordzy:traffic_type")?.Value;

      return claim == "external"
         ? claim
         : "unknown";
   }

   /// <summary>
   /// True when the install that already exists for this session is marked internal. Set once at
   /// login by `AddInstall`, so it covers tokens that never carried the traffic claim (the unpaid
   /// tester's own client) as well as tokens minted before the account attributed itself.
   /// </summary>
   private static bool LoadedInstallIsInternal(IZContext context)
   {
      TuneSession? session = context.CurrentIdentity?.UserSession as TuneSession;

      return session?.Install?.InternalSince != null;
   }

   /// <summary>
   /// Returns `tags` with `traffic_type` filled in from `MetricTrafficType`, unless the
   /// caller tagged it already.
   /// </summary>
   public static Dictionary<string, object> TrafficTags(
      IZContext context, TuneUser? user, Dictionary<string, object>? tags = null)
   {
      // The caller's dictionary is copied, never changed. A traffic_type the caller already set is
      // kept.
      Dictionary<string, object> result =
         tags == null ? new Dictionary<string, object>() : new Dictionary<string, object>(tags);

      if (!result.ContainsKey("traffic_type"))
         result["traffic_type"] = MetricTrafficType(context, user);

      return result;
   }

   [ApiAuthorize]
   public IZResult<List<LogEntry>> SubmitLogFile(string fileName, string clientId, string txt)
   {
      return Result<List<LogEntry>>(
         nameof(SubmitLogFile),
         set => ReplaceLogFile(Context, ZContexts.CheckCurrentUserId(Context, null), fileName, clientId, txt));
   }

   /// <summary>
   /// Replaces the stored copy of one device's log file. Every upload resends the whole
   /// file, so this drops the user's earlier copy of the same entries before inserting;
   /// entries another user already logged from this installation are never touched, even
   /// when their line numbers coincide with this file's.
   /// </summary>
   public static async Task<List<LogEntry>> ReplaceLogFile(
      IZContext context, string userId, string fileName, string clientId, string txt)
   {
      // The file name must be non-blank and at most 255 characters.
      if (string.IsNullOrWhiteSpace(fileName) || fileName.Length > 255)
         throw new ParameterZException(context,
            "A log file needs a name of at most 255 characters.", null);

      if (txt.Length > MaxLogFileLength)
         throw new ParameterZException(
            context,
            $"A log file may be at most {MaxLogFileLength} characters; this one is {txt.Length}.",
            null);

      // The installation must be registered to this user before any entries are replaced.
      if (await DataModelLoader.LoadCountAsync(DataModelLoader.Filter<UserInstall>(
             context.QueryFor<UserInstall>(),
             i => i.UserId == userId && i.ClientId == clientId)) <= 0)
      {
         throw new UnauthorizedAccessException($"Installation {clientId} is not registered to user {userId}");
      }

      List<LogFileEntry> fileEntries = LogFileEntry.LoadFromFileContents(context, txt);

      List<LogEntry> existing = await DataModelLoader.LoadDataModelsAsync(DataModelLoader.Filter<LogEntry>(
         context.QueryFor<LogEntry>(), e => e.ClientId == clientId && e.FileName == fileName));

      // Only this user's earlier copy is removed.
      LogEntry[] stale = existing.Where(e => e.UserId == userId).ToArray();
      if (stale.Any())
         await context.Data.RemoveAsync(stale);

      // Line numbers another user already logged from this installation stay theirs.
      HashSet<int> taken = new(
         existing.Where(e => e.UserId != userId).Select(e => e.LineNumber));
      List<LogEntry> entries = fileEntries.ToLogEntries(fileName, clientId, userId)
         .Where(e => !taken.Contains(e.LineNumber))
         .ToList();

      await context.Data.AddAsync(entries.ToArray());

      return entries;
   }

   /// <summary>
   /// Starts a checkout for one of the subscription plans on the caller's account and
   /// returns the URL of the payment page.
   /// </summary>
   [ApiAuthorize]
   [ApiDocs(
      "Open a checkout for a subscription plan (e.g. student) on the caller's account and "
      + "return the URL of the payment page")]
   public IZResult<string> SubscriptionCheckout(
      string plan, string? returnPath = null, string? userId = null)
   {
      return Result<string>(
         nameof(SubscriptionCheckout),
         set =>
         {
            // The checkout is opened for the user id that CheckCurrentUserId returns.
            string commitUserId = ZContexts.CheckCurrentUserId(Context, userId);
            return Context.GetRequiredService<IPaymentManager>()
               .CheckoutUrl(commitUserId, plan, returnPath);
         });
   }
}
