/*
 * Builds the player's whole scene in code: each object is made switched off, given its UI document
 * and fields, and switched on only once what it refers to exists. The app object is configured and
 * enabled first, then the app bar, side menu, screens, play objects (parented under Play), app
 * flow, popups and toasts are created. A Zenject container binds these objects and injects the app
 * flow, play and visualization, and only then are the rest switched on, so their startup code
 * finds its dependencies in place.
 */
using System.Reflection;
using Audio.Midi.VirtualKeyboard;
using Components.AppBar;
using Components.Pausing;
using Components.Popups;
using Components.Screens;
using Components.SideMenu;
using Components.Splash;
using Components.Toasts;
using Lib;
using Lib.Behaviours;
using Pages;
using Pages.Account;
using Pages.Auth;
using Pages.Exercises;
using Pages.Help;
using Pages.Lessons;
using Pages.Home;
using Pages.Play;
using Pages.Play.Chordle;
using Pages.Play.Engraving;
using Pages.Play.InfiniteScroll;
using Pages.Play.Prompts;
using Pages.SheetMusic;
using Pages.Synthesizers;
using Pages.Tools;
using Serilog;
using UnityEngine;
using UnityEngine.UIElements;
using Zenject;

namespace Chordzy.Player
{
    /// <summary>
    /// The app's scene, as the Unity player would load it: its game objects and components, their serialized fields set,
    /// injected through the container, then switched on (the bootstrap first).
    /// </summary>
    public class PlayerScene
    {
        /// <summary>Where the screens start below the app bar, in pixels.</summary>
        public const float ScreenTop = 96f;

        /// <summary>
        /// The two panels differ only in sorting order; Ui copies it onto each document, so
        /// anything on the overlay (menus, prompts, popups, toasts, the keyboard) draws above the
        /// main panel's screens.
        /// </summary>
        private readonly PanelSettings _main = new() { sortingOrder = 0 };
        private readonly PanelSettings _overlay = new() { sortingOrder = 10 };

        public TuneUnityApp App { get; private set; }
        public AppFlow AppFlow { get; private set; }
        public ScreenManager Screens { get; private set; }
        public PlayBehaviour Play { get; private set; }
        public VirtualKeyboardUI Keyboard { get; private set; }

        /// <param name="soundStorage">The server's folder of .sf2 banks, or null.</param>
        public static PlayerScene Build(ILogger logger, string appUrl = "http://localhost:5000", string soundStorage = null)
        {
            var scene = new PlayerScene();
            scene.Load(logger, appUrl, soundStorage);
            return scene;
        }

        private void Load(ILogger logger, string appUrl, string soundStorage)
        {
            // The app's fields are set while its object is off and only then is it switched on, so
            // its startup code already sees the logger, addresses and key; the key is null when
            // the variable is unset.
            App = Inactive("App").AddComponent<TuneUnityApp>();
            App.Logger = logger;
            App.AppUrl = appUrl;
            App.SoundStorage = soundStorage;
            App.VapidPublicKey = System.Environment.GetEnvironmentVariable("CHORDZY_VAPID_PUBLIC_KEY");
            App.gameObject.SetActive(true);

            var appBar = Ui<AppBarUI>("AppBar", _main);
            var sideMenu = Ui<SideMenuController>("SideMenu", _overlay, top: ScreenTop);  // above the screens
            // The screen manager stays off while its list is filled; the screens keep this order
            // in the list and are not switched on here.
            Screens = Inactive("Screens").AddComponent<ScreenManager>();
            Screens.AllScreens.Add(Ui<OnboardingScreen>("Start", _main, "UI/Pages/Home/OnboardingScreen", ScreenTop));
            Screens.AllScreens.Add(Ui<ToolsScreen>("Tools", _main, "UI/Pages/Tools/ToolsScreen", ScreenTop));
            Screens.AllScreens.Add(Ui<HelpScreen>("Help", _main, "UI/Pages/Help/HelpScreen", ScreenTop));
            Screens.AllScreens.Add(Ui<SynthesizersScreen>("Synthesizers", _main, "UI/Pages/Synthesizers/SynthesizersScreen", ScreenTop));
            Screens.AllScreens.Add(Ui<AccountScreen>("Account", _main, "UI/Pages/Account/AccountScreen", ScreenTop));
            Screens.AllScreens.Add(Ui<AuthScreen>("Auth", _main, "UI/Pages/Auth/AuthScreen", ScreenTop));
            Screens.AllScreens.Add(Ui<ExercisesScreen>("Exercises", _main, "UI/Pages/Exercises/ExercisesScreen", ScreenTop));
            Screens.AllScreens.Add(Ui<SheetMusicScreen>("SheetMusic", _main, "UI/Pages/SheetMusic/SheetMusicScreen", ScreenTop));
            Screens.AllScreens.Add(Ui<LessonScreen>("Lessons", _main, "UI/Pages/Lessons/LessonScreen", ScreenTop));

            // Objects given Play as parent stay inactive in the hierarchy, whatever their own
            // flag, until Play itself is switched on.
            Play = Inactive("Play").AddComponent<PlayBehaviour>();
            var loading = Ui<LoadingScreen>("Loading", _overlay);
            Play.LoadingScreen = loading;
            var viz = Ui<InfiniteScrollViz>("InfiniteScroll", _main, parent: Play);
            viz.Renderer = Ui<InfiniteScrollContainer>("MusicRenderer", _main, top: ScreenTop, parent: Play);
            viz.Renderer.containerPrefab = new GameObject("DocumentContainer");
            // The play UI field is private, so it is set through reflection; renaming that field
            // makes GetField return null and this line throw at startup, and the same lookup is
            // repeated when the objects are switched on.
            typeof(PlayVisualization).GetField("_playUI", BindingFlags.Instance | BindingFlags.NonPublic)!
                .SetValue(viz, Ui<PlayUI>("PlayUI", _main, parent: Play));
            var scrollUi = Ui<InfiniteScrollUI>("InfiniteScrollUI", _main, top: ScreenTop, parent: Play);
            var timeBand = Ui<TimeBandBehaviour>("TimeBand", _main, parent: Play);
            var beginPlay = Ui<BeginPlayPrompt>("BeginPlayPrompt", _overlay, "UI/Play/BeginPlayPrompt", ScreenTop, Play);
            // This prompt has no UI document, so it is made with Inactive rather than Ui.
            var playNotes = Inactive("PlayNotesPrompt", Play).AddComponent<PlayNotesPrompt>();
            var chordle = Ui<ChordlePrompt>("ChordlePrompt", _overlay, parent: Play);
            var pause = Ui<PauseScreen>("PauseScreen", _overlay, parent: Play);
            // Screen.height is read once, at build time, so the window size must be set before
            // Build (the player's Program does so); the keyboard then starts two line heights
            // above the bottom.
            Keyboard = Ui<VirtualKeyboardUI>("VirtualKeyboard", _overlay, top: Screen.height - 2 * VisualElement.LineHeight);  // at the bottom

            AppFlow = Inactive("AppFlow").AddComponent<AppFlow>();
            AppFlow.SplashScreen = Ui<SplashScreen>("Splash", _overlay);
            AppFlow.SelectInstrumentPromptTemplate = Resources.Load<VisualTreeAsset>("UI/Play/SelectInstrumentPrompt");
            App.AppFlow = AppFlow;

            var popups = Ui<PopupManager>("Popups", _overlay);
            var toasts = Ui<ToastManager>("Toasts", _overlay);

            // Every instance is bound by its own type before any injection, so the three objects
            // injected here can resolve each other and the rest regardless of injection order.
            var container = new DiContainer();
            foreach (var bound in new object[] { AppFlow, appBar, loading, popups, sideMenu, toasts, Play, Keyboard, Screens, viz, scrollUi, timeBand, beginPlay, playNotes, chordle, pause })
                container.BindInstance(bound);
            container.Inject(AppFlow);
            container.Inject(Play);
            container.Inject(viz);

            // Switched on as the scene was saved: the screens wait for the screen manager, the begin-play prompt and the
            // pause screen for play, and play itself (switched off by its injection) for a session.
            foreach (Component component in new Component[] { viz.Renderer, scrollUi, timeBand, playNotes, chordle, typeof(PlayVisualization)
                         .GetField("_playUI", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(viz) as Component })
                component.gameObject.SetActive(true);
            // These are switched on last, after injection, so their startup code runs with
            // injected members already set; Play itself is left off here.
            foreach (var component in new Component[] { AppFlow, appBar, sideMenu, loading, popups, toasts, Keyboard, Screens })
                component.gameObject.SetActive(true);
        }

        /// <summary>
        /// The object is switched off before any component is added, so no component's startup code
        /// runs until it is deliberately enabled.
        /// </summary>
        private static GameObject Inactive(string name, Component parent = null)
        {
            var gameObject = new GameObject(name);
            gameObject.SetActive(false);
            if (parent != null) gameObject.transform.SetParent(parent.transform);
            return gameObject;
        }

        /// <summary>A switched-off object with a document (from the UXML, when named) and the script that shows it.</summary>
        private static T Ui<T>(string name, PanelSettings panel, string uxml = null, float top = 0f, Component parent = null) where T : Component, new()
        {
            // The document is added and configured before the script, so the script finds a
            // document already on its object; a null uxml leaves it without a tree asset, and top
            // shifts its root down by that many pixels.
            var gameObject = Inactive(name, parent);
            var document = gameObject.AddComponent<UIDocument>();
            document.panelSettings = panel;
            document.sortingOrder = panel.sortingOrder;
            if (uxml != null) document.visualTreeAsset = Resources.Load<VisualTreeAsset>(uxml);
            document.rootVisualElement.style.top = top;
            return gameObject.AddComponent<T>();
        }
    }
}
