// Stand-in for UI Toolkit's queries: the first element of a type (the element itself included), by name
// and/or class, depth first.
using System.Linq;

namespace UnityEngine.UIElements
{
    public static class UQueryExtensions
    {
        public static T Q<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement
        {
            if (e is T match && (name == null || e.name == name) && (className == null || e.ClassListContains(className))) return match;
            return e.hierarchy.Children().Select(child => child.Q<T>(name, className)).FirstOrDefault(found => found != null);
        }
    }

    /// <summary>The elements a query found.</summary>
    public readonly struct UQueryBuilder<T> : System.Collections.Generic.IEnumerable<T> where T : VisualElement
    {
        private readonly System.Collections.Generic.List<T> _found;

        internal UQueryBuilder(System.Collections.Generic.List<T> found)
        {
            _found = found;
        }

        /// <summary>
        /// Build gives back this same builder in the stub, unlike Unity, where Build returns a
        /// UQueryState.
        /// </summary>
        public UQueryBuilder<T> Build() => this;

        public System.Collections.Generic.List<T> ToList() => new(_found);

        public T AtIndex(int index) => index >= 0 && index < _found.Count ? _found[index] : null;

        public T First() => AtIndex(0);

        public System.Collections.Generic.IEnumerator<T> GetEnumerator() => _found.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
