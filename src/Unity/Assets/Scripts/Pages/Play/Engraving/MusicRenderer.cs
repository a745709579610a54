using System.Collections.Generic;
using System.Linq;
using Lib.Behaviours;
using Lib.UI;
using UnityEngine;
using UnityEngine.UIElements;
using Veldetro.Core.Time;

namespace Pages.Play.Engraving
{
    /// <summary>Holds the engraved music (its document's elements, each tagged with its beat) and scrolls it by its
    /// RectTransform's position.</summary>
    public class MusicRenderer : TuneUiBehaviour
    {
        /// <summary>What a document stage is made from.</summary>
        [SerializeField] public GameObject containerPrefab;

        private readonly List<Component> _pool = new();

        public RectTransform RectTransform => GetComponent<RectTransform>() ?? gameObject.AddComponent<RectTransform>();

        public VisualElement Content => Root;

        private void Update()
        {
            Content.style.left = RectTransform.anchoredPosition.x;
            Content.style.top = RectTransform.anchoredPosition.y;
        }

        /// <summary>A switched-off <typeparamref name="T"/> made before, switched on; a new one when none is free.</summary>
        public T SpawnPooledObject<T>() where T : Component, new()
        {
            var pooled = _pool.OfType<T>().FirstOrDefault(c => !c.gameObject.activeSelf);
            if (pooled != null)
            {
                pooled.gameObject.SetActive(true);
                return pooled;
            }
            var made = new GameObject(typeof(T).Name).AddComponent<T>();
            _pool.Add(made);
            return made;
        }

        /// <summary>Shows only the engraved elements in the range.</summary>
        public void HideForNewBeatRange(IConstrainedBeatSpan range)
        {
            foreach (var element in Content.Children().Where(e => e.userData is long))
            {
                var beat = (long)element.userData;
                element.SetDisplayVisible(beat >= range.BeatNumber && beat < range.BeatNumber + range.BeatDuration);
            }
        }
    }
}
