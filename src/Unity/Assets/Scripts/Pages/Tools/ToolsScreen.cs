/*
 * Routes deep links under "tools/metronome" to the metronome sub-page, which is shown only while
 * on that path and stopped on leaving it. While running, the metronome is driven once per frame
 * from the audio DSP clock.
 */
using Cysharp.Threading.Tasks;
using Lib.Behaviours;
using Veldetro.Core.Sounds.Metronome;
using Veldetro.Core.Sitemap;
using Veldetro.Core.Sitemap.Tools;
using UnityEngine;
using UnityEngine.UIElements;
using IZ.Core.Navigation;

namespace Pages.Tools
{
    public class ToolsScreen : WebPageScreen
    {
        public override TuneSitePage Page => Tune.Sitemap.GetPage<ToolsPage>();

        public override TuneSubPage CurrentSubPage =>
            _path.StartsWith("tools/metronome") ? Tune.Sitemap.GetPage<ToolsPage>().GetSubPage<MetronomeToolsPage>() : null;

        public override async UniTask HandleDeepLink(TuneDeepLink link, bool isWebNav)
        {
            // A null path becomes empty so the StartsWith checks cannot fail.
            _path = link.Path ?? "";
            await base.HandleDeepLink(link, isWebNav);
            _metronome.SetOnTool(_path.StartsWith("tools/metronome"));
        }

        protected override void InflateUI()
        {
            base.InflateUI();
            _metronome = AddSubPage(new MetronomeController(this, Q<VisualElement>("metronome")));
        }

        protected override void Update()
        {
            base.Update();
            // Also covers the time before InflateUI has created the controller.
            if (_metronome is {IsRunning: true})
                _metronome.Tick(AudioSettings.dspTime);
        }

        private string _path = "";
        private MetronomeController _metronome;
    }
}
