using Lib.Behaviours;
using UnityEngine.UIElements;

namespace Components.Pausing
{
    /// <summary>Covers the music while the player has paused; its button resumes.</summary>
    public class PauseScreen : TuneUiBehaviour
    {
        private void OnEnable()
        {
            Root.Clear();
            Root.Add(new Label("Paused") { name = "pausedTitle" });
            Root.Add(new Button(() => Tune.AppFlow.SetPausedBy(PauseSource.User, false)) { name = "resumeBtn", text = "Resume" });
        }
    }
}
