// Stand-in for Unity's UnityEngine.GameObject: a named holder of components that can be switched on and off.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new();

        public GameObject(string name = "GameObject")
        {
            this.name = name;
        }

        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && !destroyed;

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this, name = name };
            _components.Add(component);
            if (activeInHierarchy && component is MonoBehaviour behaviour) behaviour.Activate();
            return component;
        }

        public T GetComponent<T>() where T : class => _components.OfType<T>().FirstOrDefault();

        public void SetActive(bool value)
        {
            if (value == activeSelf) return;
            activeSelf = value;
            foreach (var behaviour in _components.OfType<MonoBehaviour>().ToList())
                if (value) behaviour.Activate();
                else behaviour.Deactivate();
        }

        internal override void OnDestroyed()
        {
            foreach (var component in _components.ToList()) Destroy(component);
        }
    }
}
