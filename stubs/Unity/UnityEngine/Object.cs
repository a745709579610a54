// Stand-in for Unity's UnityEngine.Object: the scene's live objects (game objects and components) are tracked
// so they can be found by type.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum FindObjectsInactive { Exclude, Include }

    public class Object
    {
        internal static readonly List<Object> Live = new();

        public string name { get; set; } = "";

        internal bool destroyed;

        protected Object()
        {
            if (this is GameObject or Component) Live.Add(this);
        }

        /// <summary>The live, active and enabled objects of a type, in creation order.</summary>
        public static T[] FindObjectsByType<T>() where T : Object =>
            Live.OfType<T>().Where(o => o is not Behaviour b || b.isActiveAndEnabled).Where(o => o is not GameObject g || g.activeInHierarchy).ToArray();

        /// <summary>A live object of a type (switched off ones too, with <see cref="FindObjectsInactive.Include"/>), or null.</summary>
        public static T FindAnyObjectByType<T>(FindObjectsInactive inactive = FindObjectsInactive.Exclude) where T : Object =>
            inactive == FindObjectsInactive.Include ? Live.OfType<T>().FirstOrDefault() : FindObjectsByType<T>().FirstOrDefault();

        public static void Destroy(Object obj)
        {
            if (obj == null || obj.destroyed) return;
            obj.destroyed = true;
            obj.OnDestroyed();
            Live.Remove(obj);
        }

        internal virtual void OnDestroyed()
        {
        }

        public override string ToString() => $"{name} ({GetType().Name})";
    }
}
