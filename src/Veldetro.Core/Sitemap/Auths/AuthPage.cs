/*
 * Describes the sign-in section of the sitemap: the page at "auth" and its log-in, sign-up,
 * confirm-email and subscribe sub pages. Unlike the account sub pages, these share a base class
 * that takes path and title as constructor arguments, so each sub page only passes its two
 * strings.
 */
using System.Collections.Generic;

namespace Veldetro.Core.Sitemap.Auths;

/// <summary>A sub page of signing in.</summary>
public abstract class AuthSubPage : TuneSubPage
{
    /// <summary>
    /// The path and title are fixed at construction and returned unchanged by the overrides below.
    /// </summary>
    protected AuthSubPage(TuneSitePage page, string path, string title) : base(page)
    {
        Path = path;
        Title = title;
    }

    public override string Path { get; }
    public override string Title { get; }
}

/// <summary>Signing in: log in, sign up, confirm the email address, subscribe.</summary>
public class AuthPage : TuneSitePage<AuthSubPage>
{
    public AuthPage()
    {
        // Each sub page is built with this page as its parent, once, in this order.
        SubPages = new TuneSubPage[] { new LoginAuthPage(this), new SignupAuthPage(this), new ConfirmEmailAuthPage(this), new SubscribeAuthPage(this) };
    }

    public override string Path => "auth";
    public override string Title => "Sign in";
    public override TuneSiteCategory Category => TuneSiteCategory.Auth;
    public override IReadOnlyList<TuneSubPage> SubPages { get; }
}

public class LoginAuthPage : AuthSubPage
{
    public LoginAuthPage(TuneSitePage page) : base(page, "login", "Log in")
    {
    }
}

public class SignupAuthPage : AuthSubPage
{
    public SignupAuthPage(TuneSitePage page) : base(page, "signup", "Sign up")
    {
    }
}

public class ConfirmEmailAuthPage : AuthSubPage
{
    public ConfirmEmailAuthPage(TuneSitePage page) : base(page, "confirm-email", "Confirm email")
    {
    }
}

public class SubscribeAuthPage : AuthSubPage
{
    public SubscribeAuthPage(TuneSitePage page) : base(page, "subscribe", "Subscribe")
    {
    }
}
