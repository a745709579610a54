/*
 * Builds the account screen from three sub page controllers, each bound to a named element and
 * given a tab index. It keeps visible only the controller whose sub page type matches the current
 * sub page. Each controller's base constructor calls back into AddTab, so the tabs row fills while
 * InflateUI runs. A tab button opens its sub page through the navigator's deep link. The
 * "selected" class follows the current sub page's path.
 */
using System.Linq;
using Lib.Behaviours;
using Pages.Account.HardwareSettings.Instruments;
using Pages.Account.HardwareSettings.Voice;
using Pages.Account.UserSettings;
using UnityEngine.UIElements;
using Veldetro.Core.Sitemap;
using Veldetro.Core.Sitemap.Account;

namespace Pages.Account
{
    /// <summary>The account: a tab per sub page, and the sub page a link names.</summary>
    public class AccountScreen : TuneScreen<AccountSubPage>
    {
        private VoiceSettingsController _voice;
        private InstrumentsSettingsController _instruments;
        private MyAccountController _me;

        public override TuneSitePage<AccountSubPage> SitePage => Tune.Sitemap.GetPage<AccountPage>();

        protected override void InflateUI()
        {
            _me = AddSubPage(new MyAccountController(this, Q<VisualElement>("myAccount"), 0));
            _instruments = AddSubPage(new InstrumentsSettingsController(this, Q<VisualElement>("instrumentSettings"), 1));
            _voice = AddSubPage(new VoiceSettingsController(this, Q<VisualElement>("voiceSettings"), 2));
        }

        protected override void SetCurrentSubPageVisible(TuneDeepLink deepLink)
        {
            // Visibility is chosen by the sub page's type, so a null SubPage or an unlisted type
            // hides all three controllers.
            _me.IsVisible = SubPage is MyAccountPage;
            _instruments.IsVisible = SubPage is InstrumentsAccountPage;
            _voice.IsVisible = SubPage is MicrophonesAccountPage;
            foreach (var tab in Q<VisualElement>("tabs").Children())
                tab.EnableInClassList("selected", tab.name == SubPage?.Path);
        }

        /// <summary>Adds the tab that opens a sub page, at its place among the tabs; a negative index has none.</summary>
        internal void AddTab(int index, AccountSubPage page)
        {
            if (index < 0) return;
            var tabs = Q<VisualElement>("tabs");
            var tab = new Button(() => Tune.Navigator.OpenDeepLink(page.GetTuneDeepLink())) { name = page.Path, text = page.Title };
            // The insert position is the number of tabs already holding a smaller int index, so
            // tabs stay ordered whatever order they are added in. For example, with tabs 0 and 2
            // present, index 1 finds one smaller tab and lands at position 1. Children without an
            // int in userData are not counted. The index is stored on the new tab so that later
            // insertions can compare against it.
            tabs.Insert(tabs.Children().Count(t => t.userData is int other && other < index), tab);
            tab.userData = index;
        }
    }
}
