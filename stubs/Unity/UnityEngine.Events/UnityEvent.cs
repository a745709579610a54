// Stand-in for Unity's UnityEngine.Events: listeners called in the order they were added.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);

    /// <summary>
    /// Holds only listeners added in code: unlike Unity's UnityEvent, it has no persistent calls
    /// set in the Inspector, so Invoke runs just these.
    /// </summary>
    public class UnityEvent
    {
        private readonly List<UnityAction> _listeners = new();

        public void AddListener(UnityAction call) => _listeners.Add(call);
        public void RemoveListener(UnityAction call) => _listeners.Remove(call);
        public void Invoke()
        {
            foreach (var listener in _listeners.ToList()) listener();
        }
    }

    public class UnityEvent<T0, T1>
    {
        private readonly List<UnityAction<T0, T1>> _listeners = new();

        public void AddListener(UnityAction<T0, T1> call) => _listeners.Add(call);
        public void RemoveAllListeners() => _listeners.Clear();
        public void Invoke(T0 arg0, T1 arg1)
        {
            foreach (var listener in _listeners.ToList()) listener(arg0, arg1);
        }
    }

    public class UnityEvent<T0, T1, T2>
    {
        private readonly List<UnityAction<T0, T1, T2>> _listeners = new();

        public void AddListener(UnityAction<T0, T1, T2> call) => _listeners.Add(call);
        public void RemoveListener(UnityAction<T0, T1, T2> call) => _listeners.Remove(call);
        public void Invoke(T0 arg0, T1 arg1, T2 arg2)
        {
            foreach (var listener in _listeners.ToList()) listener(arg0, arg1, arg2);
        }
    }
}
