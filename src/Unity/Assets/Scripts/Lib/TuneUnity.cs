using Cysharp.Threading.Tasks;
using IZ.Core.Contexts;
using Veldetro.Core.Auth;
using IZ.Core.Navigation;
using Veldetro.Core.Sitemap;

namespace Lib
{
    /// <summary>The client's context: the app as the Unity scripts reach it (<see cref="Singleton"/>), with the
    /// signed-in musician, the sitemap and navigator, and the sound devices.</summary>
    public class TuneUnity : ZContext
    {
        public static TuneUnity Singleton { get; private set; }

        /// <param name="app">An app whose services include the <see cref="TuneSitemap"/>.</param>
        public TuneUnity(ZApp app) : base(app)
        {
            Singleton = this;
            Navigator = new TuneNavigator(this, Sitemap) { UrlOpener = UnityEngine.Application.OpenURL };
            AudioVideo = new TuneAudioVideo(this, Me.Prefs);
        }

        public TuneMe Me { get; } = new();

        public TuneSitemap Sitemap => GetRequiredService<TuneSitemap>();

        public TuneNavigator Navigator { get; }

        public TunePrefs Preferences => Me.Prefs;

        public TuneAudioVideo AudioVideo { get; }

        /// <summary>Reads the signed-in account again from the server.</summary>
        public async UniTask RefreshSession() => Me.CurrentUser = await BeginRequest<AuthMutation>().CurrentUser().Execute();
    }
}
