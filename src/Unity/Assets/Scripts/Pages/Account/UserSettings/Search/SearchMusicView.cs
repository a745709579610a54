/*
 * View with no UI of its own; InflateUI does nothing.
 */
using Lib.Behaviours;

namespace Pages.Account.UserSettings.Search
{
    public class SearchMusicView : TuneView
    {
        protected override void InflateUI()
        {
        }
    }
}
