using System;
using System.Threading.Tasks;
using Cysharp.Threading.Tasks;
using IZ.Core.Contexts;
using Serilog;
using UnityEngine.Networking;

namespace Lib.Networking
{
    /// <summary>Sends a web request under a transfer policy.</summary>
    public static class UnityTransfer
    {
        /// <summary>Null when the request got a success response; else the error (the request keeps the response).</summary>
        public static async UniTask<string> SendAsync(UnityWebRequest request, TransferPolicy policy, ILogger log, string label)
        {
            var sent = request.SendWebRequest().ToUniTask().AsTask();
            if (await Task.WhenAny(sent, Task.Delay(TimeSpan.FromSeconds(policy.TimeoutSeconds))) != sent)
            {
                ZContexts.Warning(log, "[TRANSFER] {label}: no answer in {seconds} s", label, policy.TimeoutSeconds);
                return "timed out";
            }
            try
            {
                await sent;
                return null;
            }
            catch (UnityWebRequestException e)
            {
                ZContexts.Warning(log, "[TRANSFER] {label}: {code} {error}", label, request.responseCode, e.Message);
                return e.Message ?? "failed";
            }
        }
    }
}
