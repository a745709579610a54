/*
 * Places a "×" label at the given position inside the content of the MusicRenderer found on the
 * parent. After a fixed delay it removes the label and switches off its own GameObject.
 */
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;

namespace Pages.Play.Engraving
{
    /// <summary>A played note that was not in the music, shown for a moment where it was played.</summary>
    public class ExtraNoteRenderer : MonoBehaviour
    {
        public const int ShowMilliseconds = 1000;

        public void AppearAt(RectTransform parent, Vector2 position)
        {
            var mark = new Label("×") { name = "extraNote" };
            mark.AddToClassList("extra-note");
            mark.style.position = Position.Absolute;
            mark.style.left = position.x;
            mark.style.top = position.y;
            parent.gameObject.GetComponent<MusicRenderer>().Content.Add(mark);
            Disappear(mark).Forget();
        }

        private async UniTask Disappear(VisualElement mark)
        {
            await UniTask.Delay(ShowMilliseconds);
            mark.RemoveFromHierarchy();
            // A switched-off GameObject is what MusicRenderer's SpawnPooledObject looks for, so
            // this renderer can be handed out again.
            gameObject.SetActive(false);
        }
    }
}
