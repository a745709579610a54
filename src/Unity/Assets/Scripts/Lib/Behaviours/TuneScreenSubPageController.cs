using UnityEngine.UIElements;
using Veldetro.Core.Sitemap;

namespace Lib.Behaviours
{
    /// <summary>The controller of one sub page of a screen.</summary>
    public abstract class TuneScreenSubPageController<T> : TuneUiController where T : TuneSubPage
    {
        protected TuneScreenSubPageController(TuneScreen screen, VisualElement root) : base(screen.Context, root)
        {
        }
    }
}
