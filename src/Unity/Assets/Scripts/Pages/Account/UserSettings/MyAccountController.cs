/*
 * Account sub-page that hosts the current user card: it builds a CurrentUserCardController over
 * the currentUserCard element and registers it with AddController, and its own RenderData only
 * calls the base.
 */
using UnityEngine.UIElements;

namespace Pages.Account.UserSettings
{
    public class MyAccountController : AccountScreenSubPageController<
        Veldetro.Core.Sitemap.Account.MyAccountPage>
    {
        private readonly CurrentUserCardController _currentUserCardController;
        public MyAccountController(AccountScreen screen, VisualElement root, int tabIdx = -1) : base(screen, root, tabIdx)
        {
            _currentUserCardController = AddController(new CurrentUserCardController(
                Context,
                Q<VisualElement>("currentUserCard")));
        }

        public override void RenderData()
        {
            base.RenderData();
        }
    }
}
