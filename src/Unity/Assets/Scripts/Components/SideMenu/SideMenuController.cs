using Lib.Behaviours;
using Lib.UI;
using UnityEngine.UIElements;

namespace Components.SideMenu
{
    /// <summary>The side menu: a button per page of the sitemap.</summary>
    public class SideMenuController : TuneUiBehaviour
    {
        private bool _hidden = true;

        public bool IsHidden
        {
            get => _hidden;
            set
            {
                _hidden = value;
                Root.SetDisplayVisible(!value);
            }
        }

        private void OnEnable()
        {
            Root.Clear();
            foreach (var page in Tune.Sitemap.Pages)
                Root.Add(new Button(() => Navigator.OpenDeepLink(page.GetTuneDeepLink())) { name = "menu-" + page.Path, text = page.Title });
            IsHidden = _hidden;
        }
    }
}
