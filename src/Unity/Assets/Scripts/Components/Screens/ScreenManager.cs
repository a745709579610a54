using System.Collections.Generic;
using System.Linq;
using IZ.Core.Contexts;
using Lib.Behaviours;
using Pages.Auth;
using UnityEngine;
using Veldetro.Core.Sitemap;

namespace Components.Screens
{
    /// <summary>The app's screens, one per page category; one of them is shown at a time.</summary>
    public class ScreenManager : TuneBehaviour
    {
        /// <summary>Every screen of the scene.</summary>
        [SerializeField] public List<TuneScreen> AllScreens = new();

        public TuneScreen CurrentScreen { get; private set; }

        public AuthScreen Auth => AllScreens.OfType<AuthScreen>().First();

        public TuneScreen GetScreenByCategory(TuneSiteCategory category) =>
            AllScreens.FirstOrDefault(screen => screen.Page.Category == category);

        /// <summary>Shows <paramref name="screen"/> (none when null) and hides the others.</summary>
        public void SetCurrentScreen(TuneScreen screen, bool showTransition = false, bool restore = false)
        {
            foreach (var other in AllScreens.Where(other => other != screen))
                other.gameObject.SetActive(false);
            CurrentScreen = screen;
            if (screen == null)
                return;
            screen.gameObject.SetActive(true);
            screen.Inflate();
            ZContexts.Information(Log, "[SCREEN] {screen}{restore}", screen.Page.Path, restore ? " (restored)" : "");
        }
    }
}
