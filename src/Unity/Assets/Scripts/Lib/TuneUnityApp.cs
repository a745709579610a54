using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using IZ.Core.Contexts;
using Microsoft.Extensions.DependencyInjection;
using Pages;
using Serilog;
using UnityEngine;
using Veldetro.Core;
using Veldetro.Core.Clients;
using Veldetro.Core.Lessons;
using Veldetro.Core.Songs;
using Veldetro.Core.Songs.Seeds;
using Veldetro.Core.Synths;
using Veldetro.Core.Sitemap;
using Veldetro.Core.WebPages;

namespace Lib
{
    /// <summary>
    /// The app's bootstrap, the first script of the scene: it builds the client context (Awake), then starts the app —
    /// the data seeded, the install signed in as its virtual account unless signed in, the synthesizers loaded — and has
    /// the app flow open the start page.
    /// </summary>
    public class TuneUnityApp : MonoBehaviour
    {
        public enum Env { Development, Staging, Production }

        public const int MinScreenWidth = 800, MinScreenHeight = 600;

        public static TuneUnityApp Singleton { get; private set; }

        /// <summary>The website; the API is under /api.</summary>
        [SerializeField] public string AppUrl = "http://localhost:5000";

        [SerializeField] public AppFlow AppFlow;

        /// <summary>The server's folder of .sf2 banks (synthesizers are built from them); none: the server has no storage.</summary>
        [SerializeField] public string SoundStorage;

        /// <summary>The public key browser notifications are signed with; none: no notifications.</summary>
        [SerializeField] public string VapidPublicKey;

        /// <summary>The Serilog logger the app writes to (the player's console).</summary>
        public ILogger Logger { get; set; } = Serilog.Core.Logger.None;

        public TuneUnity Tune { get; private set; }

        public List<CompatibilityNotice> CompatibilityNotices { get; } = new();

        /// <summary>The environment, from the website's host: localhost is development, a staging host is staging.</summary>
        public static Env InferEnv()
        {
            var host = new Uri(Singleton?.AppUrl ?? "http://localhost").Host;
            return host is "localhost" or "127.0.0.1" ? Env.Development : host.Contains("staging") ? Env.Staging : Env.Production;
        }

        /// <summary>The arguments the player was launched with (its own path left out).</summary>
        public static string[] GetLaunchArguments() => Environment.GetCommandLineArgs().Skip(1).ToArray();

        private void Awake()
        {
            Singleton = this;
            var resources = System.IO.Path.Combine(AppContext.BaseDirectory, "Resources");
            Tune = new TuneUnity(new ZApp(AppUrl, AppUrl.TrimEnd('/') + "/api", resources, Logger, services => services
                .AddSingleton<TuneSitemap>().AddSingleton<SynthSeed>().AddSingleton<ScoreSeed>().AddSingleton<WebPageSeed>().AddSingleton<LessonSeed>()
                .AddServerStandIns(string.IsNullOrEmpty(SoundStorage) ? null : SoundStorage)) { Settings = new TuneClientAppSettings { VapidPublicKey = VapidPublicKey } });
        }

        private void Start() => StartApp().Forget();

        private async UniTask StartApp()
        {
            Tune.AppFlow = AppFlow;
            await Tune.GetRequiredService<SynthSeed>().SeedAsync(Tune);
            await Tune.GetRequiredService<ScoreSeed>().SeedAsync(Tune);
            await Tune.GetRequiredService<WebPageSeed>().SeedAsync(Tune);
            await Tune.GetRequiredService<LessonSeed>().SeedAsync(Tune);
            await Tune.SignIn();
            await Tune.Me.SynthDefCache.Load(Tune);
            await Tune.AudioVideo.LoadSynths(Tune.GetRequiredService<SynthSeed>().DefaultForInstrumentCategory(InstrumentCategory.Piano));
            Tune.ApplyTrackingPermission();
            if (Screen.width < MinScreenWidth || Screen.height < MinScreenHeight)
                CompatibilityNotices.Add(new CompatibilityNotice("small-screen", "A small window",
                    $"Chordzy is made for windows of at least {MinScreenWidth}×{MinScreenHeight}; some controls may not fit."));
            Tune.IsRunning = true;
            ZContexts.Information(Tune.Log, "[APP] started as {user} ({role}), {env}", Tune.Me.CurrentUser?.Username, Tune.Me.CurrentUser?.Role, InferEnv());
            await AppFlow.AwaitConstruction();
            await AppFlow.OpenStartupPage();
        }

        private void OnApplicationQuit()
        {
            if (Tune != null) Tune.IsRunning = false;
        }
    }
}
