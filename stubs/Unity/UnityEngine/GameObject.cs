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
            transform = new Transform(this);
        }

        public Transform transform { get; }

        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && !destroyed && (transform.parent?.gameObject.activeInHierarchy ?? true);

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this, name = name };
            _components.Add(component);
            if (activeInHierarchy && component is MonoBehaviour behaviour) behaviour.Activate();
            return component;
        }

        public T GetComponent<T>() where T : class => _components.OfType<T>().FirstOrDefault();

        /// <summary>Switches the object on or off; its children's behaviours follow when that changes whether they are active.</summary>
        public void SetActive(bool value)
        {
            if (value == activeSelf) return;
            activeSelf = value;
            Refresh();
        }

        private void Refresh()
        {
            foreach (var behaviour in _components.OfType<MonoBehaviour>().ToList())
                if (activeInHierarchy) behaviour.Activate();
                else behaviour.Deactivate();
            foreach (var child in transform.children.ToList())
                child.gameObject.Refresh();
        }

        internal override void OnDestroyed()
        {
            foreach (var component in _components.ToList()) Destroy(component);
        }
    }

    /// <summary>Stand-in for Unity's Transform: only the parent (an object is active when its parents are).</summary>
    public sealed class Transform
    {
        internal readonly List<Transform> children = new();

        internal Transform(GameObject gameObject)
        {
            this.gameObject = gameObject;
        }

        public GameObject gameObject { get; }
        public Transform parent { get; private set; }

        public void SetParent(Transform newParent)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }
    }
}
