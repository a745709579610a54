using Veldetro.Core.Grading.Training.Trainers;
using Veldetro.Core.Users;

namespace Pages.Play
{
    /// <summary>The screen that started play: told when play begins a part, when an attempt is done, and when play ends.</summary>
    public interface IPlayBehaviourDelegate
    {
        void OnBeginningToPlay(IPlayableTrainer trainer);

        void CaptureAttemptCtaOutcome(UserScoreSession scoreSession);

        void OnPlayFinished();
    }
}
