// Stand-in for the sign-in service (ITuneAuthenticator): accounts live in the in-process store, and the
// service keeps its own records (password hashes, sessions, codes, sign-up links) in memory. Email is not
// sent: each message is logged with its code or link and kept in the Outbox.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Authentication;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using IZ.Core.Auth;
using IZ.Core.Auth.Args;
using IZ.Core.Contexts;
using IZ.Core.Data;
using IZ.Core.Exceptions;
using Veldetro.Core.Users;
using Veldetro.Core.Users.Installs;

namespace Veldetro.Core.Auth;

public class TuneAuthenticator : ITuneAuthenticator
{
    public const string TermsVersion = "2026-01";
    private static readonly TimeSpan LinkLifetime = TimeSpan.FromHours(24);

    /// <summary>The service's own records, for the app's lifetime (a singleton).</summary>
    public sealed class Accounts
    {
        internal readonly object Lock = new();
        internal readonly Dictionary<string, (byte[] Salt, byte[] Hash)> Passwords = new();
        internal readonly Dictionary<string, TuneSession> Sessions = new();
        internal readonly Dictionary<string, string> VerifyCodes = new();
        internal readonly Dictionary<string, (string UserId, DateTime Expires)> ResetTokens = new();
        internal readonly Dictionary<string, (DownloadSignupResult Signup, bool Completed)> Signups = new();

        /// <summary>Every email sent: to whom, what about, and the code or token it carries.</summary>
        public List<(string To, string Subject, string Secret)> Outbox { get; } = new();
    }

    private readonly IZContext _context;
    private readonly Accounts _accounts;

    public TuneAuthenticator(IZContext context, Accounts accounts)
    {
        _context = context;
        _accounts = accounts;
    }

    public async Task<TuneSession> SignUp(SignUpArgs args, Installation? install, string? termsVersion, bool? termsAccepted, string? next)
    {
        if (termsVersion != null && (termsVersion != TermsVersion || termsAccepted != true))
            throw new ParameterZException(_context, $"Accept the current terms ({TermsVersion}) to sign up.", null);
        TuneUser? current = ZContexts.CurrentUserId(_context) is { } id ? _context.Data.Find<TuneUser>(id) : null;
        TuneUser user = current != null && ZRoles.IsVirtualUser(current.Role) ? current : new TuneUser { Context = _context };
        Validate(args.Email, args.Username, args.Password, user);
        (user.Email, user.Username, user.Role) = (args.Email.Trim(), args.Username.Trim(), ZUserRole.Unconfirmed);
        await _context.Data.AddAsync(user);
        await _context.Data.SaveAsync();
        SetPassword(user.Id, args.Password);
        string code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        lock (_accounts.Lock) _accounts.VerifyCodes[user.Id] = code;
        Mail(user.Email, "Confirm your email" + (next == null ? "" : ", then continue to " + next), code);
        return StartSession(user);
    }

    public Task<TuneSession> Login(LoginArgs args, Installation? install)
    {
        string name = args.Username.Trim();
        TuneUser? user = _context.Data.Rows<TuneUser>().FirstOrDefault(u => Same(u.Username, name) || Same(u.Email, name));
        if (user == null || !PasswordMatches(user.Id, args.Password))
            throw new AuthenticationException("Wrong username or password.");
        return Task.FromResult(StartSession(user));
    }

    public async Task<TuneSession> SignInVirtual(Installation install)
    {
        TuneUser? user = _context.Data.Rows<UserInstall>().Where(i => i.ClientId == install.ClientId)
            .Select(i => _context.Data.Find<TuneUser>(i.UserId)).FirstOrDefault(u => u?.Role == ZUserRole.Lvl10_Virtual);
        if (user == null)
        {
            user = new TuneUser { Username = "guest-" + install.ClientId[..Math.Min(8, install.ClientId.Length)], Role = ZUserRole.Lvl10_Virtual, Context = _context };
            await _context.Data.AddAsync(user);
            await UserInstall.UpsertUserInstall(user, install);
            await _context.Data.SaveAsync();
        }
        return StartSession(user);
    }

    public Task<TuneSession> Logout(Installation? install)
    {
        TuneSession session = _context.CurrentIdentity.UserSession as TuneSession ?? throw new AuthenticationException("Not signed in.");
        lock (_accounts.Lock) _accounts.Sessions.Remove(session.RefreshToken);
        _context.CurrentIdentity = ZIdentity.Anonymous;
        return Task.FromResult(session);
    }

    public Task<TuneSession> RenewSession(string accessToken, string refreshToken)
    {
        TuneSession? session;
        lock (_accounts.Lock)
            if (!_accounts.Sessions.TryGetValue(refreshToken, out session) || session.AccessToken != accessToken)
                throw new AuthenticationException("The session has ended; log in again.");
        session.User = _context.Data.Find<TuneUser>(session.User.Id) ?? throw new AuthenticationException("The account is gone.");
        session.AccessToken = Token();
        _context.CurrentIdentity = Identity(session);
        return Task.FromResult(session);
    }

    public async Task<TuneUser> ChangeUsername(ChangeUsernameArgs args)
    {
        TuneUser user = Current();
        Validate(null, args.Username, null, user);
        user.Username = args.Username.Trim();
        await _context.Data.SaveAsync();
        return user;
    }

    public Task<TuneUser> ChangePassword(ChangePasswordArgs args)
    {
        TuneUser? user = _context.Data.Rows<TuneUser>().FirstOrDefault(u => Same(u.Email, args.Email?.Trim()));
        if (args.Token == null)
        {
            if (user != null)
            {
                string token = Token();
                lock (_accounts.Lock) _accounts.ResetTokens[token] = (user.Id, DateTime.UtcNow + LinkLifetime);
                Mail(user.Email!, "Reset your password", token);
            }
            return Task.FromResult<TuneUser>(null!);
        }
        lock (_accounts.Lock)
            if (user == null || !_accounts.ResetTokens.TryGetValue(args.Token, out var reset) || reset.UserId != user.Id || reset.Expires < DateTime.UtcNow)
                throw new ParameterZException(_context, "The reset link is wrong or has expired.", null);
        Validate(null, null, args.Password, user);
        SetPassword(user.Id, args.Password!);
        lock (_accounts.Lock)
        {
            _accounts.ResetTokens.Remove(args.Token);
            foreach (var ended in _accounts.Sessions.Where(s => s.Value.User.Id == user.Id).ToList()) _accounts.Sessions.Remove(ended.Key);
        }
        return Task.FromResult(user);
    }

    public Task<TuneUser> ChangeOwnPassword(ChangePasswordArgs args, string currentPassword)
    {
        TuneUser user = Current();
        if (!PasswordMatches(user.Id, currentPassword)) throw new AuthenticationException("The current password is wrong.");
        Validate(null, null, args.Password, user);
        SetPassword(user.Id, args.Password!);
        return Task.FromResult(user);
    }

    public async Task<TuneUser> Verify(VerifyUserCodeArgs args, string? next)
    {
        TuneUser? user = _context.Data.Rows<TuneUser>().FirstOrDefault(u => Same(u.Email, args.Email.Trim()));
        lock (_accounts.Lock)
        {
            if (user == null || !_accounts.VerifyCodes.TryGetValue(user.Id, out string? code) || code != args.Code.Trim())
                throw new ParameterZException(_context, "The code is wrong or was already used.", null);
            _accounts.VerifyCodes.Remove(user.Id);
        }
        if (user.Role < ZUserRole.Lvl30_Registered) user.Role = ZUserRole.Lvl30_Registered;
        await _context.Data.SaveAsync();
        _context.Log.Information("[AUTH] {user} confirmed {email}, next {next}", user.Id, user.Email, next);
        return user;
    }

    public async Task<TuneUser> MigrateUser(TuneUser oldUser, TuneUser newUser)
    {
        if (oldUser.Id == newUser.Id) throw new ParameterZException(_context, "An account cannot be migrated into itself.", null);
        TuneUser target = _context.Data.Find<TuneUser>(newUser.Id) ?? throw new KeyNotFoundException("TuneUser " + newUser.Id + " not found");
        TuneUser source = _context.Data.Find<TuneUser>(oldUser.Id) ?? throw new KeyNotFoundException("TuneUser " + oldUser.Id + " not found");
        int moved = 0;
        foreach (ModelId row in _context.Data.Rows<ModelId>())
            if (row.GetType().GetProperty("UserId") is { } owner && owner.PropertyType == typeof(string) && (string?)owner.GetValue(row) == source.Id)
            {
                owner.SetValue(row, target.Id);
                moved++;
            }
        target.Flags |= source.Flags;
        await _context.Data.RemoveAsync(source);
        await _context.Data.SaveAsync();
        lock (_accounts.Lock)
        {
            _accounts.Passwords.Remove(source.Id);
            _accounts.VerifyCodes.Remove(source.Id);
            foreach (var ended in _accounts.Sessions.Where(s => s.Value.User.Id == source.Id).ToList()) _accounts.Sessions.Remove(ended.Key);
        }
        _context.Log.Information("[AUTH] migrated {old} into {new}: {rows} rows", source.Id, target.Id, moved);
        return target;
    }

    public async Task<TuneUser> SetUserRole(ChangeUserRoleArgs args)
    {
        TuneUser user = _context.Data.Find<TuneUser>(args.UserId) ?? throw new KeyNotFoundException("TuneUser " + args.UserId + " not found");
        user.Role = args.Role;
        if (args.Role >= ZUserRole.Lvl30_Registered)
            lock (_accounts.Lock) _accounts.VerifyCodes.Remove(user.Id);
        await _context.Data.SaveAsync();
        return user;
    }

    public Task<DownloadSignupResult> RequestDownloadSignup(DownloadSignupRequest request, bool resend = false)
    {
        Validate(request.Email, null, null, null);
        string email = request.Email.Trim();
        string token;
        DownloadSignupResult signup;
        lock (_accounts.Lock)
        {
            var pending = _accounts.Signups.FirstOrDefault(s => Same(s.Value.Signup.Email, email) && !s.Value.Completed && s.Value.Signup.ExpiresAt > DateTime.UtcNow);
            if (resend)
            {
                if (pending.Key == null) throw new ParameterZException(_context, $"No download sign-up is waiting for {email}.", null);
                (token, signup) = (pending.Key, pending.Value.Signup);
            }
            else
            {
                (token, signup) = (Token(), new DownloadSignupResult { Email = email, ExpiresAt = DateTime.UtcNow + LinkLifetime, Next = request.Next });
                _accounts.Signups[token] = (signup, false);
            }
        }
        Mail(email, "Your download" + (signup.Next == null ? "" : ": " + signup.Next), token);
        return Task.FromResult(new DownloadSignupResult { Email = email, Status = resend ? "Resent" : "Sent", ExpiresAt = signup.ExpiresAt, Next = signup.Next });
    }

    public Task<DownloadSignupResult> InspectDownloadSignup(DownloadSignupCapability request)
    {
        lock (_accounts.Lock)
        {
            if (!_accounts.Signups.TryGetValue(request.Token, out var found))
                throw new ParameterZException(_context, "The download link is wrong.", null);
            string status = found.Completed ? "Completed" : found.Signup.ExpiresAt < DateTime.UtcNow ? "Expired" : "Pending";
            return Task.FromResult(new DownloadSignupResult { Email = found.Signup.Email, Status = status, ExpiresAt = found.Signup.ExpiresAt, Next = found.Signup.Next });
        }
    }

    public async Task<TuneSession> CompleteDownloadSignup(DownloadSignupCompletion request)
    {
        DownloadSignupResult signup = await InspectDownloadSignup(request);
        if (signup.Status != "Pending") throw new ParameterZException(_context, $"The download link is {signup.Status.ToLowerInvariant()}.", null);
        if (request.TermsVersion != TermsVersion) throw new ParameterZException(_context, $"Accept the current terms ({TermsVersion}) to sign up.", null);
        if (_context.Data.Rows<TuneUser>().Any(u => Same(u.Email, signup.Email)))
            throw new ParameterZException(_context, "An account with this email exists; log in instead.", null);
        var user = new TuneUser { Context = _context };
        Validate(null, request.Username, request.Password, user);
        (user.Email, user.Username, user.Role) = (signup.Email, request.Username.Trim(), ZUserRole.Lvl30_Registered);
        await _context.Data.AddAsync(user);
        SetPassword(user.Id, request.Password);
        lock (_accounts.Lock) _accounts.Signups[request.Token] = (_accounts.Signups[request.Token].Signup, true);
        return StartSession(user);
    }

    public Task<string> SignupTermsVersion() => Task.FromResult(TermsVersion);

    private TuneUser Current() =>
        _context.Data.Find<TuneUser>(ZContexts.CheckCurrentUserId(_context, null)) ?? throw new AuthenticationException("The account is gone.");

    private TuneSession StartSession(TuneUser user)
    {
        var session = new TuneSession { Id = Token(8), User = user, AccessToken = Token(), RefreshToken = Token() };
        lock (_accounts.Lock) _accounts.Sessions[session.RefreshToken] = session;
        _context.CurrentIdentity = Identity(session);
        return session;
    }

    private static ZIdentity Identity(TuneSession session) => new(new ClaimsPrincipal(new ClaimsIdentity(new[]
    {
        new Claim(ClaimTypes.NameIdentifier, session.User.Id),
        new Claim(ClaimTypes.Name, session.User.Username),
        new Claim(ClaimTypes.Role, session.User.Role.ToString()),
    }, "chordzy")), session, session.Id);

    /// <summary>Refuses a malformed email, username or password (null: not checked), or one another account holds.</summary>
    private void Validate(string? email, string? username, string? password, TuneUser? self)
    {
        var others = _context.Data.Rows<TuneUser>().Where(u => u != self).ToList();
        if (email != null && !Regex.IsMatch(email.Trim(), @"^[^@\s]+@[^@\s]+\.[^@\s]+$"))
            throw new ParameterZException(_context, "Enter a valid email address.", null);
        if (email != null && self != null && others.Any(u => Same(u.Email, email.Trim())))
            throw new ParameterZException(_context, "An account with this email exists.", null);
        if (username != null && !Regex.IsMatch(username.Trim(), @"^[A-Za-z0-9_.-]{3,32}$"))
            throw new ParameterZException(_context, "A username has 3–32 letters, digits, '.', '_' or '-'.", null);
        if (username != null && others.Any(u => Same(u.Username, username.Trim())))
            throw new ParameterZException(_context, $"The username {username.Trim()} is taken.", null);
        if (password is { Length: < 8 } || (password == null && username == null && email == null))
            throw new ParameterZException(_context, "A password has at least 8 characters.", null);
    }

    private void SetPassword(string userId, string password)
    {
        byte[] salt = RandomNumberGenerator.GetBytes(16);
        lock (_accounts.Lock) _accounts.Passwords[userId] = (salt, Hash(password, salt));
    }

    private bool PasswordMatches(string userId, string password)
    {
        lock (_accounts.Lock)
            return _accounts.Passwords.TryGetValue(userId, out var stored) && CryptographicOperations.FixedTimeEquals(stored.Hash, Hash(password, stored.Salt));
    }

    private static byte[] Hash(string password, byte[] salt) => Rfc2898DeriveBytes.Pbkdf2(password ?? "", salt, 10_000, HashAlgorithmName.SHA256, 32);

    private void Mail(string to, string subject, string secret)
    {
        lock (_accounts.Lock) _accounts.Outbox.Add((to, subject, secret));
        _context.Log.Information("[MAIL] to {to}: {subject} (code {secret})", to, subject, secret);
    }

    private static string Token(int bytes = 24) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes));

    private static bool Same(string? a, string? b) => a != null && b != null && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
