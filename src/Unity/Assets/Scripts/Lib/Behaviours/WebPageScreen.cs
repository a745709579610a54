using Veldetro.Core.Sitemap;

namespace Lib.Behaviours
{
    /// <summary>The screen of a page the website has too.</summary>
    public abstract class WebPageScreen : TuneScreen
    {
        /// <summary>The sub page the screen shows, when it shows one.</summary>
        public virtual TuneSubPage CurrentSubPage => null;
    }
}
