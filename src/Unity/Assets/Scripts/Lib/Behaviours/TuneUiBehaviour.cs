using System;
using Cysharp.Threading.Tasks;
using Lib.UI;
using UnityEngine.UIElements;

namespace Lib.Behaviours
{
    /// <summary>A script that shows a UI document (a UIDocument beside it), built once (<see cref="InflateUI"/>) when
    /// first needed.</summary>
    public class TuneUiBehaviour : TuneBehaviour
    {
        public VisualElement Root => GetComponent<UIDocument>().rootVisualElement;

        public T Q<T>(string name) where T : VisualElement => Root.Q<T>(name);

        public bool IsInflated { get; private set; }

        /// <summary>Built, and so ready to show data.</summary>
        public virtual bool IsReady => IsInflated;

        /// <summary>Taken out of the layout (display: none).</summary>
        public bool IsHidden
        {
            get => Root.resolvedStyle.display == DisplayStyle.None;
            set => Root.SetDisplayVisible(!value);
        }

        /// <summary>Finds the document's elements and sets up the controllers over them.</summary>
        protected virtual void InflateUI()
        {
        }

        public void Inflate()
        {
            if (IsInflated) return;
            IsInflated = true;
            InflateUI();
        }

        /// <summary>Shows the data in the document.</summary>
        protected virtual void RenderData()
        {
        }

        /// <summary>Switches the script on and builds its document.</summary>
        public UniTask Activate()
        {
            gameObject.SetActive(true);
            Inflate();
            return UniTask.CompletedTask;
        }

        protected void AddButtonCallback(Button button, Action callback) => button.clicked += callback;
    }
}
