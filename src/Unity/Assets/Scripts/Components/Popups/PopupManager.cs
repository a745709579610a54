/*
 * Builds each popup from a title, a close button, the content and an optional footer, appends it
 * to the layer so later popups draw on top, and records it as open. Closing removes the element,
 * hides any controller, runs the close callback and then completes the popup's wait task. The
 * yes/no question returns its answer through that wait. The wait-until-ready variants hold off
 * until the component is active and its root belongs to a panel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using IZ.Core.Contexts;
using Lib.Behaviours;
using UnityEngine.UIElements;

namespace Components.Popups
{
    /// <summary>Popups over the app, the latest on top; closing one hides its controller.</summary>
    public class PopupManager : TuneUiBehaviour
    {
        /// <summary>
        /// Popups still open. ClosePopup acts only on entries it removes from here, so closing the
        /// same popup twice does nothing the second time.
        /// </summary>
        private readonly List<Popup> _open = new();

        public Popup ShowPopup(string title, TuneUiController controller, VisualElement footer = null, Action onClosed = null)
        {
            // Show receives the controller so that closing the popup can hide it again.
            var popup = Show(title, controller.Root, footer, controller, onClosed);
            controller.IsVisible = true;
            return popup;
        }

        /// <summary>Shows the popup once the popup layer is on screen.</summary>
        public async UniTask<Popup> ShowPopupWhenReady(string title, TuneUiController controller, VisualElement footer = null)
        {
            await UniTask.WaitUntil(() => isActiveAndEnabled && Root.panel != null);
            return ShowPopup(title, controller, footer);
        }

        public async UniTask<Popup> ShowPopupWhenReady(string title, string body)
        {
            await UniTask.WaitUntil(() => isActiveAndEnabled && Root.panel != null);
            // No controller or callback is passed, so closing this popup only removes its element.
            return Show(title, BodyLabel(body), null, null, null);
        }

        /// <summary>A question answered Yes or No; closing it answers No.</summary>
        public async UniTask<bool> ShowYesNoPopupAsync(string title, string body)
        {
            var answer = false;
            var footer = new VisualElement();
            // The button lambdas read this variable when clicked, and by then Show has assigned
            // it.
            Popup popup = null;
            footer.Add(new Button(() =>
            {
                // The answer is set before closing because closing completes the wait that returns
                // it.
                answer = true;
                ClosePopup(popup);
            }) { name = "yesBtn", text = "Yes" });
            footer.Add(new Button(() => ClosePopup(popup)) { name = "noBtn", text = "No" });
            popup = Show(title, BodyLabel(body), footer, null, null);
            await popup.WaitForClose();
            return answer;
        }

        public void ClosePopup(Popup popup)
        {
            if (popup == null || !_open.Remove(popup))
                return;
            popup.Root.RemoveFromHierarchy();
            if (popup.Controller != null)
                popup.Controller.IsVisible = false;
            popup.OnClosed?.Invoke();
            popup.SetClosed();
        }

        public void CloseAllPopups()
        {
            // ToList takes a copy because ClosePopup removes entries from the list during the
            // loop.
            foreach (var popup in _open.ToList())
                ClosePopup(popup);
        }

        private Popup Show(string title, VisualElement content, VisualElement footer, TuneUiController controller, Action onClosed)
        {
            var root = new VisualElement { name = "popup" };
            root.AddToClassList("popup");
            var popup = new Popup(this, root, controller, onClosed);
            root.Add(new Label(title) { name = "popupTitle" });
            root.Add(new Button(popup.OnClickedClose) { name = "closeBtn", text = "Close" });
            root.Add(content);
            if (footer != null)
                root.Add(footer);
            Root.Add(root);
            _open.Add(popup);
            ZContexts.Information(Log, "[POPUP] {title}", title);
            return popup;
        }

        private static Label BodyLabel(string body)
        {
            var label = new Label(body) { name = "popupBody" };
            label.AddToClassList("wrap-label");
            return label;
        }
    }
}
