/*
 * Describes the account section of the sitemap: the page at "account" and its three sub pages, for
 * my account, instruments and microphones. Each sub page is built with the account page as its
 * parent.
 */
using System.Collections.Generic;

namespace Veldetro.Core.Sitemap.Account;

/// <summary>A sub page of the account.</summary>
public abstract class AccountSubPage : TuneSubPage
{
    protected AccountSubPage(TuneSitePage page) : base(page)
    {
    }
}

/// <summary>The musician's account: their card, their keyboards, their microphones.</summary>
public class AccountPage : TuneSitePage<AccountSubPage>
{
    public AccountPage()
    {
        // The sub pages are created once, here, in this order. Because SubPages is get-only and
        // set in the constructor, it stays the same array for the page's life.
        SubPages = new TuneSubPage[] { new MyAccountPage(this), new InstrumentsAccountPage(this), new MicrophonesAccountPage(this) };
    }

    public override string Path => "account";
    public override string Title => "Account";
    public override TuneSiteCategory Category => TuneSiteCategory.Account;
    public override IReadOnlyList<TuneSubPage> SubPages { get; }
}

public class MyAccountPage : AccountSubPage
{
    public MyAccountPage(TuneSitePage page) : base(page)
    {
    }

    public override string Path => "me";
    public override string Title => "My account";
}

public class InstrumentsAccountPage : AccountSubPage
{
    public InstrumentsAccountPage(TuneSitePage page) : base(page)
    {
    }

    public override string Path => "instruments";
    public override string Title => "Instruments";
}

public class MicrophonesAccountPage : AccountSubPage
{
    public MicrophonesAccountPage(TuneSitePage page) : base(page)
    {
    }

    public override string Path => "microphones";
    public override string Title => "Microphones";
}
