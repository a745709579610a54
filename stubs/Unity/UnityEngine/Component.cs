// Stand-in for Unity's UnityEngine.Component, Behaviour and MonoBehaviour. The life cycle is Unity's:
// Awake when first active, OnEnable/OnDisable as it is switched, Start before its first Update, Update each
// frame of EngineLoop, OnDestroy once; each is called when the script declares it.
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (this is MonoBehaviour behaviour && gameObject != null && gameObject.activeInHierarchy)
                    if (value) behaviour.Activate();
                    else behaviour.Deactivate();
            }
        }

        public bool isActiveAndEnabled => _enabled && !destroyed && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> Running = new();
        internal readonly System.Threading.CancellationTokenSource destroyCancellation = new();
        private bool _awake, _started, _onEnableCalled;

        internal void Activate()
        {
            if (!_awake)
            {
                _awake = true;
                Call("Awake");
                Running.Add(this);
            }
            if (enabled && !_onEnableCalled && !destroyed)
            {
                _onEnableCalled = true;
                Call("OnEnable");
            }
        }

        internal void Deactivate()
        {
            if (!_onEnableCalled) return;
            _onEnableCalled = false;
            Call("OnDisable");
        }

        /// <summary>One frame of this behaviour: Start once, then Update.</summary>
        internal void Tick()
        {
            if (!isActiveAndEnabled) return;
            if (!_started)
            {
                _started = true;
                Call("Start");
                if (!isActiveAndEnabled) return;
            }
            Call("Update");
        }

        internal override void OnDestroyed()
        {
            Deactivate();
            if (_awake) Call("OnDestroy");
            destroyCancellation.Cancel();
            Running.Remove(this);
        }

        internal void Send(string method) => Call(method);

        private void Call(string method)
        {
            for (var type = GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                var found = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, System.Type.EmptyTypes, null);
                if (found == null) continue;
                try
                {
                    // The return value is dropped, so an IEnumerator Start or Update, which Unity
                    // would run as a coroutine, never runs its body here.
                    found.Invoke(this, null);
                }
                catch (TargetInvocationException e)
                {
                    Debug.LogException(e.InnerException ?? e);
                }
                return;
            }
        }
    }
}
