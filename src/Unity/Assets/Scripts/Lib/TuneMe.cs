namespace Lib
{
    /// <summary>The musician using the app: their preferences.</summary>
    public class TuneMe
    {
        public TunePrefs Prefs { get; } = TunePrefs.Load();
    }
}
