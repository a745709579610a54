using Lib.Behaviours;
using Lib.UI;
using UnityEngine.UIElements;

namespace Components.Splash
{
    /// <summary>The overlay shown while play loads or saves, with what it is doing.</summary>
    public class LoadingScreen : TuneUiBehaviour
    {
        private Label Text => Root.Q<Label>("loadingText") ?? AddText();

        private Label AddText()
        {
            var text = new Label { name = "loadingText" };
            Root.Add(text);
            return text;
        }

        /// <summary>Shows the overlay with the text (none when null).</summary>
        public LoadingHandle SetLoadingText(string text)
        {
            Text.text = text ?? "";
            Text.SetDisplayVisible(text != null);
            Root.SetDisplayVisible(true);
            return new LoadingHandle(text);
        }

        public void Hide() => Root.SetDisplayVisible(false);
    }

    /// <summary>One showing of the loading overlay.</summary>
    public sealed record LoadingHandle(string Text);
}
