using System;
using System.Linq;
using Cysharp.Threading.Tasks;
using IZ.Core.Analytics;
using IZ.Core.Auth;
using IZ.Core.Contexts;
using Pages;
using Veldetro.Core.Analytics;
using Veldetro.Core.Auth;
using Veldetro.Core.Sitemap;
using Veldetro.Core.Users.Installs;
using Veldetro.Core.WebPages;

namespace Lib
{
    /// <summary>The client's context: the app as the Unity scripts reach it (<see cref="Singleton"/>), with the
    /// signed-in musician, the sitemap and navigator, the sound devices and the usage events.</summary>
    public class TuneUnity : ZContext
    {
        public const string TestInstallArgument = "--test-install";
        private string _hostTrackingPermission;
        private readonly System.Collections.Generic.Dictionary<string, DownloadReceipt> _downloadOffers = new();

        public static TuneUnity Singleton { get; private set; }

        /// <param name="app">An app whose services include the <see cref="TuneSitemap"/>.</param>
        public TuneUnity(ZApp app) : base(app)
        {
            Singleton = this;
            Me = new TuneMe(this);
            Events = new TuneAnalytics(Log);
            Navigator = new TuneNavigator(this, Sitemap) { UrlOpener = UnityEngine.Application.OpenURL };
            AudioVideo = new TuneAudioVideo(this, Me.Prefs);
        }

        public TuneMe Me { get; }

        public TuneSitemap Sitemap => GetRequiredService<TuneSitemap>();

        public TuneNavigator Navigator { get; }

        /// <summary>The scene's app flow, set by the bootstrap.</summary>
        public AppFlow AppFlow { get; set; }

        public TunePrefs Preferences => Me.Prefs;

        public TuneAudioVideo AudioVideo { get; }

        public TuneAnalytics Events { get; }

        public override ZAnalytics Analytics => Events;

        public Installation Install => new() { ClientId = Me.Prefs.ClientId };

        /// <summary>Started (signed in, data loaded) and not yet stopped.</summary>
        public bool IsRunning { get; set; }

        /// <summary>An install made for testing the app (launched with --test-install).</summary>
        public bool IsTestInstall => Environment.GetCommandLineArgs().Contains(TestInstallArgument);

        /// <summary>The user agent a test install's own web requests carry; null otherwise.</summary>
        public string TestInstallUserAgent => IsTestInstall ? "Chordzy-TestInstall/" + Install.ClientId : null;

        /// <summary>The PDF offer whose download sign-up was opened last, or null.</summary>
        public DownloadReceipt CurrentDownloadOffer { get; private set; }

        /// <summary>Opens a page's PDF offer for a download sign-up: its flow, and which attempt this is.</summary>
        public void OpenDownloadOffer(string pageId, PdfOffer offer, string flowId)
        {
            _downloadOffers.TryGetValue(pageId + "|" + offer.ActionId, out var before);
            CurrentDownloadOffer = _downloadOffers[pageId + "|" + offer.ActionId] = new DownloadReceipt(pageId, offer, flowId, (before?.Attempt ?? 0) + 1);
        }

        /// <summary>The offer of the page's action opened before, once its sign-up was completed (the account has an email); else null.</summary>
        public UniTask<DownloadReceipt> CompletedDownloadReceipt(string pageId, string actionId) =>
            UniTask.FromResult(_downloadOffers.TryGetValue(pageId + "|" + actionId, out var receipt) && (Me.CurrentUser?.Role ?? ZUserRole.Visitor) >= ZUserRole.Unconfirmed
                ? receipt : null);

        /// <summary>A free PDF is got by a download sign-up while the account has no email, when the server takes sign-ups.</summary>
        public async UniTask<bool> UsesDownloadSignupAsync(PdfOffer offer) =>
            offer.CoinCost == 0 && (Me.CurrentUser?.Role ?? ZUserRole.Visitor) < ZUserRole.Unconfirmed &&
            !string.IsNullOrEmpty(await BeginRequest<AuthMutation>().SignupTermsVersion().Execute());

        public UniTask AwaitStart() => UniTask.WaitUntil(() => IsRunning);

        /// <summary>Signs this install in as its virtual account when nobody is signed in, and reads the account.</summary>
        public async UniTask SignIn()
        {
            if (!ZContexts.IsLoggedIn(this))
                await GetRequiredService<ITuneAuthenticator>().SignInVirtual(Install);
            await RefreshSession();
        }

        /// <summary>Logs the account out; the install goes on as its virtual account, at the start page.</summary>
        public async UniTask Logout()
        {
            await BeginRequest<AuthMutation>().Logout(Install).Execute();
            await SignIn();
            Navigator.OpenDeepLink(TuneDeepLink.FromPath(this, ""));
        }

        /// <summary>Reads the signed-in account again from the server; its plugged keyboards play their synthesizers.</summary>
        public async UniTask RefreshSession()
        {
            Me.CurrentUser = await BeginRequest<AuthMutation>().CurrentUser().Execute();
            await AudioVideo.Instruments.PlayUserSynths(Me.CurrentUser.Instruments);
        }

        /// <summary>Optional usage data is collected when the musician allows it and the host (the OS's tracking
        /// permission), when it answered, authorized it.</summary>
        public void ApplyTrackingPermission() =>
            Events.OptionalCollectionAllowed = Me.Prefs.OptionalCollectionAllowed && _hostTrackingPermission is null or "authorized";

        public void ApplyHostTrackingPermission(string hostPermission)
        {
            _hostTrackingPermission = hostPermission;
            ApplyTrackingPermission();
        }
    }
}
