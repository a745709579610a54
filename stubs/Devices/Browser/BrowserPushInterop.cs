// Stand-in for the web page's browser-notification script (a host part: the browser). It acts as a browser that allows
// notifications: "prepare" answers supported, "subscribe" makes a registration for the app's public key (a push endpoint,
// a fresh P-256 key and an auth secret, as a browser does), "unsubscribe" is done; each call is logged.
using System;
using System.Buffers.Text;
using System.Security.Cryptography;
using Cysharp.Threading.Tasks;
using Lib;

namespace Veldetro.Client
{
    public static class BrowserPushInterop
    {
        public static UniTask<string> Invoke(string method, string argument)
        {
            TuneUnity.Singleton?.Log.Information("[PUSH] browser {method} {argument}", method, argument);
            if (method != "subscribe") return UniTask.FromResult("true");
            using var key = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
            var point = key.ExportParameters(false).Q;
            return UniTask.FromResult(System.Text.Json.JsonSerializer.Serialize(new
            {
                Endpoint = "https://push.invalid/" + Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(argument + Guid.NewGuid()))),
                P256dh = Base64Url.EncodeToString([4, .. point.X, .. point.Y]),
                Auth = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(16)),
            }));
        }
    }
}
