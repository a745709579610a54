using System.Linq;
using Lib.Behaviours;
using UnityEngine.UIElements;
using Veldetro.Core.Sitemap.Lessons;

namespace Components.SideMenu
{
    /// <summary>The side menu: a button per page of the sitemap, but lessons: a lesson is opened by its id.</summary>
    public class SideMenuController : TuneUiBehaviour
    {
        /// <summary>Built (hidden) when first switched on.</summary>
        private void OnEnable()
        {
            if (Root.childCount > 0) return;
            foreach (var page in Tune.Sitemap.Pages.Where(p => p is not LessonsPage))
                Root.Add(new Button(() => Navigator.OpenDeepLink(page.GetTuneDeepLink())) { name = "menu-" + page.Path, text = page.Title });
            IsHidden = true;
        }
    }
}
