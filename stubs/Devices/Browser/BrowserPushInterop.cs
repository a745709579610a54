// Stand-in for the web page's browser-notification script (called when the player runs in a browser): the desktop
// player has no browser, so "prepare" answers that notifications are not supported, and nothing else is asked.
using Cysharp.Threading.Tasks;

namespace Veldetro.Client
{
    public static class BrowserPushInterop
    {
        public static UniTask<string> Invoke(string method, string argument) =>
            method == "prepare" ? UniTask.FromResult("false") : throw new System.NotSupportedException("Browser notifications need a browser.");
    }
}
