/*
 * Holds one open popup's element, its optional controller and its close callback, with a
 * completion source that finishes when the manager closes the popup; the close button goes through
 * the manager so it can drop the popup from its open list.
 */
using System;
using Cysharp.Threading.Tasks;
using Lib.Behaviours;
using UnityEngine.UIElements;

namespace Components.Popups
{
    /// <summary>One open popup: a title, the content and its close button.</summary>
    public class Popup
    {
        private readonly PopupManager _manager;
        private readonly UniTaskCompletionSource<bool> _closed = new();

        internal Popup(PopupManager manager, VisualElement root, TuneUiController controller, Action onClosed)
        {
            _manager = manager;
            Root = root;
            Controller = controller;
            OnClosed = onClosed;
        }

        public VisualElement Root { get; }

        public TuneUiController Controller { get; }

        internal Action OnClosed { get; }

        public void OnClickedClose() => _manager.ClosePopup(this);

        public UniTask WaitForClose() => _closed.Task;

        /// <summary>
        /// TrySetResult turns a second close into a no-op instead of throwing.
        /// </summary>
        internal void SetClosed() => _closed.TrySetResult(true);
    }
}
