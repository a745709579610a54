using Lib.Behaviours;
using UnityEngine.UIElements;

namespace Components.SideMenu
{
    /// <summary>The side menu: a button per page of the sitemap.</summary>
    public class SideMenuController : TuneUiBehaviour
    {
        /// <summary>Built (hidden) when first switched on.</summary>
        private void OnEnable()
        {
            if (Root.childCount > 0) return;
            foreach (var page in Tune.Sitemap.Pages)
                Root.Add(new Button(() => Navigator.OpenDeepLink(page.GetTuneDeepLink())) { name = "menu-" + page.Path, text = page.Title });
            IsHidden = true;
        }
    }
}
