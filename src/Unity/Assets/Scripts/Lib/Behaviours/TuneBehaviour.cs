using IZ.Core.Contexts;
using Serilog;
using UnityEngine;

namespace Lib.Behaviours
{
    /// <summary>A script of the app's scene, reaching the app through <see cref="Tune"/>.</summary>
    public class TuneBehaviour : MonoBehaviour
    {
        public TuneUnity Tune => TuneUnity.Singleton;

        public IZContext Context => Tune;

        public ILogger Log => Tune.Log;

        public TuneNavigator Navigator => Tune.Navigator;

        public TuneAudioVideo AudioVideo => Tune.AudioVideo;
    }
}
