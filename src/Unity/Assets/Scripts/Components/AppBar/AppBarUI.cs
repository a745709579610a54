using Lib.Behaviours;
using Lib.UI;
using UnityEngine.UIElements;

namespace Components.AppBar
{
    /// <summary>The bar over the app: the menu button, the title and the privacy choice.</summary>
    public class AppBarUI : TuneUiBehaviour
    {
        public const string DefaultTitle = "Chordzy";

        private Button _menu;
        private Label _title;
        private Button _privacy;

        private void OnEnable()
        {
            Root.Clear();
            _menu = new Button(() => Tune.AppFlow.ToggleSideMenu()) { name = "menuBtn", text = "Menu" };
            _title = new Label(DefaultTitle) { name = "title" };
            _privacy = new Button(OpenPrivacyChoices) { name = "privacyBtn" };
            Root.Add(_menu);
            Root.Add(_title);
            Root.Add(_privacy);
            RefreshPrivacy();
        }

        public void RestoreDefaultTitle() => _title.text = DefaultTitle;

        public void FocusMenuButton() => _menu.Focus();

        /// <summary>Presses the menu button as a tap would; false when it is not on screen and enabled.</summary>
        public bool PressMenuButton() => _menu.Submit();

        /// <summary>Asks whether optional usage data may be collected, and applies the answer.</summary>
        public void OpenPrivacyChoices() => AskPrivacy().Forget();

        private async Cysharp.Threading.Tasks.UniTaskVoid AskPrivacy()
        {
            Tune.Me.Prefs.OptionalCollectionAllowed = await Tune.AppFlow.Popups.ShowYesNoPopupAsync("Privacy choices",
                "May Chordzy collect optional usage data to improve the app?");
            Tune.AppFlow.ReapplyTrackingPermission();
        }

        public void RefreshPrivacy() =>
            _privacy.text = "Privacy: optional data " + (Tune.Events.OptionalCollectionAllowed ? "on" : "off");
    }
}
