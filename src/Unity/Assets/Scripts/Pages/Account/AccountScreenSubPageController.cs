using Lib.Behaviours;
using UnityEngine.UIElements;
using Veldetro.Core.Sitemap.Account;

namespace Pages.Account
{
    /// <summary>A sub page of the account screen; one with a tab index has a tab.</summary>
    public abstract class AccountScreenSubPageController<T> : TuneScreenSubPageController<T> where T : AccountSubPage
    {
        protected AccountScreenSubPageController(AccountScreen screen, VisualElement root, int tabIdx = -1) : base(screen, root)
        {
            screen.AddTab(tabIdx, screen.SitePage.GetSubPage<T>());
        }
    }
}
