/*
 * Begins and finishes practice sessions through server mutations. Beginning a review keeps the
 * session in a field so that FinishReviewSession can end it later; finishing clears that field
 * first, so a second finish without a new begin does nothing.
 */
using Cysharp.Threading.Tasks;
using IZ.Core.Contexts;
using Veldetro.Core.Grading;
using Veldetro.Core.Grading.Training;
using Veldetro.Core.Songs;
using Veldetro.Core.Users;

namespace Lib
{
    /// <summary>The musician's practice sessions on the server: playing, and listening.</summary>
    public class TunePlaySessions
    {
        private readonly IZContext _context;
        private PracticeSession _review;

        public TunePlaySessions(IZContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Begins a non-review session and wraps the server's answer, with the context, as the
        /// instrument's training state.
        /// </summary>
        public async UniTask<UserTrainingState> GetInstrumentTrainingState(InstrumentType instrumentType) =>
            new(_context, await _context.BeginRequest<GradeMutations>().PracticeSessionBegin(new PracticeBeginArgs
            {
                Context = _context, InstrumentType = instrumentType,
            }).Execute());

        public async UniTask<PracticeSession> BeginReviewSession(InstrumentType instrumentType) =>
            _review = await _context.BeginRequest<GradeMutations>().PracticeSessionBegin(new PracticeBeginArgs
            {
                Context = _context, InstrumentType = instrumentType, IsReview = true,
            }).Execute();

        /// <summary>Ends the listening session begun last, with the seconds heard.</summary>
        public async UniTask FinishReviewSession(double listenedSeconds)
        {
            if (_review == null) return;
            // The field is cleared before the request is awaited, so a repeated call during it
            // sees null and returns instead of finishing the same session twice.
            var review = _review;
            _review = null;
            await _context.BeginRequest<GradeMutations>().PracticeSessionFinish(review.Id, listenedSeconds).Execute();
        }
    }
}
