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

        public virtual void RenderData()
        {
        }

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

        protected virtual void OnBecameVisible() => RenderData();

        protected virtual void OnBecameHidden()
        {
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

        public virtual void Dispose() => ClearButtonCallbacks();
    }
}
