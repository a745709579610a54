using Lib.Users;
using Veldetro.Core.Users;

namespace Lib
{
    /// <summary>The musician using the app: their account, preferences and known synthesizers.</summary>
    public class TuneMe
    {
        public TunePrefs Prefs { get; } = TunePrefs.Load();

        /// <summary>The signed-in account, as the server last returned it.</summary>
        public TuneUser CurrentUser { get; set; }

        public SynthDefCache SynthDefCache { get; } = new();
    }
}
