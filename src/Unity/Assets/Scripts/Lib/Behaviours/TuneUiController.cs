using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using IZ.Core.Contexts;
using Lib.UI;
using Serilog;
using UnityEngine.UIElements;

namespace Lib.Behaviours
{
    /// <summary>Drives one part of a UI document: renders data into it and handles its buttons.</summary>
    public abstract class TuneUiController : IDisposable
    {
        private readonly List<(Button Button, Action Callback)> _buttonCallbacks = new();
        private readonly List<TuneUiController> _controllers = new();
        private bool _visible, _shown;

        protected TuneUiController(IZContext context, VisualElement root)
        {
            Context = context;
            Root = root;
            _visible = root.resolvedStyle.display == DisplayStyle.Flex;
        }

        public IZContext Context { get; }
        public TuneUnity Tune => TuneUnity.Singleton;
        public ILogger Log => Context.Log;
        public TuneNavigator Navigator => Tune.Navigator;
        public VisualElement Root { get; }

        public T Q<T>(string name) where T : VisualElement => Root.Q<T>(name);

        /// <summary>Shows the data; the child controllers shown render theirs.</summary>
        public virtual void RenderData()
        {
            foreach (var controller in _controllers)
                if (controller.IsVisible) controller.RenderData();
        }

        /// <summary>A child controller: shown and hidden with this one, and disposed with it.</summary>
        protected T AddController<T>(T controller) where T : TuneUiController
        {
            _controllers.Add(controller);
            return controller;
        }

        /// <summary>Disposes a child controller; returns null (for the field that held it).</summary>
        protected T RemoveController<T>(T controller) where T : TuneUiController
        {
            if (controller != null && _controllers.Remove(controller)) controller.Dispose();
            return null;
        }

        /// <summary>An error as the musician is told it.</summary>
        protected static string FormatException(Exception exception) => exception.InnerException?.Message ?? exception.Message;

        /// <summary>Shown or taken out of the layout; showing (the first time too) renders the data again.</summary>
        public bool IsVisible
        {
            get => _visible;
            set
            {
                if (_visible == value && (_shown || !value)) return;
                _visible = value;
                Root.SetDisplayVisible(value);
                if (value)
                {
                    _shown = true;
                    OnBecameVisible();
                }
                else OnBecameHidden();
            }
        }

        protected virtual void OnBecameVisible()
        {
            foreach (var controller in _controllers) controller.IsVisible = true;
            RenderData();
        }

        protected virtual void OnBecameHidden()
        {
            foreach (var controller in _controllers) controller.IsVisible = false;
        }

        protected void AddButtonCallback(Button button, Action callback)
        {
            button.clicked += callback;
            _buttonCallbacks.Add((button, callback));
        }

        protected void ClearButtonCallbacks()
        {
            foreach (var (button, callback) in _buttonCallbacks) button.clicked -= callback;
            _buttonCallbacks.Clear();
        }

        /// <summary>Shows the image at <paramref name="url"/> (cached on disk); nothing when there is no address.</summary>
        protected async UniTask SetCachedImage(Image image, string url)
        {
            if (string.IsNullOrEmpty(url)) return;
            image.image = await UnityImageCache.GetTexture(Context, url);
        }

        public virtual void Dispose()
        {
            ClearButtonCallbacks();
            foreach (var controller in _controllers) controller.Dispose();
            _controllers.Clear();
        }
    }
}
