namespace Pages.Play
{
    /// <summary>The play sessions, one at a time: each start gets an id; a quit stops it; only its own finish ends it.</summary>
    public class PlayLifecycle
    {
        private long _current;
        private bool _quit;

        public bool IsActive { get; private set; }

        public bool TryStart(out long id)
        {
            id = 0;
            if (IsActive) return false;
            IsActive = true;
            _quit = false;
            id = ++_current;
            return true;
        }

        public bool CanContinue(long id) => IsActive && !_quit && id == _current;

        public void RequestQuit() => _quit = true;

        /// <summary>Ends session <paramref name="id"/>; false when it is not the current one (a stale finisher).</summary>
        public bool Finish(long id)
        {
            if (!IsActive || id != _current) return false;
            IsActive = false;
            return true;
        }
    }
}
