// Stand-in for UniTask's Unity bindings: awaiting a web request, failing as UniTask does on an error result.
using System;
using UnityEngine.Networking;

namespace Cysharp.Threading.Tasks
{
    public static class UnityAsyncExtensions
    {
        /// <summary>Cancelled when the behaviour is destroyed.</summary>
        public static System.Threading.CancellationToken GetCancellationTokenOnDestroy(this UnityEngine.MonoBehaviour behaviour) =>
            behaviour.destroyCancellation.Token;

        public static async UniTask<UnityWebRequest> ToUniTask(this UnityWebRequestAsyncOperation operation)
        {
            await operation.transfer;
            var request = operation.webRequest;
            if (request.result is UnityWebRequest.Result.ConnectionError or UnityWebRequest.Result.ProtocolError or UnityWebRequest.Result.DataProcessingError)
                throw new UnityWebRequestException(request);
            return request;
        }
    }

    public class UnityWebRequestException : Exception
    {
        /// <summary>
        /// Message only; UniTask's also gives the response code and text.
        /// </summary>
        public UnityWebRequestException(UnityWebRequest request) : base(request.error)
        {
        }
    }
}
