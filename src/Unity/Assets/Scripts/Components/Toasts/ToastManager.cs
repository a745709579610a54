/*
 * Logs each notice and adds it as a label styled by its kind. It then starts an unawaited delay
 * that removes the label after ShowMilliseconds, so several toasts can be on screen at once.
 */
using Cysharp.Threading.Tasks;
using IZ.Core.Contexts;
using Lib.Behaviours;
using UnityEngine.UIElements;

namespace Components.Toasts
{
    /// <summary>Short notices over the app: each shows for a few seconds, and is logged.</summary>
    public class ToastManager : TuneUiBehaviour
    {
        public const int ShowMilliseconds = 4000;

        public void ShowError(string title, string message = null) => Show("error", title, message);

        public void ShowWarning(string title, string message = null) => Show("warning", title, message);

        public void ShowInfo(string title, string message = null) => Show("info", title, message);

        private void Show(string kind, string title, string message)
        {
            // With a message, the text reads "Title: message"; without one, the title shows alone.
            var text = message == null ? title : title + ": " + message;
            ZContexts.Information(Log, "[TOAST] {kind} {text}", kind, text);
            var toast = new Label(text) { name = "toast" };
            toast.AddToClassList("toast");
            toast.AddToClassList("toast-" + kind);
            Root.Add(toast);
            RemoveLater(toast).Forget();
        }

        private static async UniTask RemoveLater(Label toast)
        {
            // Each toast waits its own 4000 ms, however many others are showing.
            await UniTask.Delay(ShowMilliseconds);
            toast.RemoveFromHierarchy();
        }
    }
}
