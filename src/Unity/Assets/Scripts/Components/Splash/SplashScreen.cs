using Lib.Behaviours;

namespace Components.Splash
{
    /// <summary>The splash the app starts behind; the app flow hides it once the start page is open.</summary>
    public class SplashScreen : TuneUiBehaviour
    {
    }
}
