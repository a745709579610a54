using Cysharp.Threading.Tasks;

namespace Veldetro.Client
{
    /// <summary>The page's browser-notification script, when the player runs in a browser. The desktop player has no
    /// browser: "prepare" answers that notifications are not supported, and nothing else is asked.</summary>
    public static class BrowserPushInterop
    {
        public static UniTask<string> Invoke(string method, string argument) =>
            method == "prepare" ? UniTask.FromResult("false") : throw new System.NotSupportedException("Browser notifications need a browser.");
    }
}
