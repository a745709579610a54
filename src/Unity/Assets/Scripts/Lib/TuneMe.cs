using System.IO;
using Cysharp.Threading.Tasks;
using IZ.Core.Contexts;
using Lib.Users;
using UnityEngine;
using Veldetro.Core.Auth;
using Veldetro.Core.Users;

namespace Lib
{
    /// <summary>The musician using the app: their account, preferences, known synthesizers, scores and practice.</summary>
    public class TuneMe
    {
        private readonly IZContext _context;

        public TuneMe(IZContext context)
        {
            _context = context;
            Cache = new TuneCache(context);
            PlaySessions = new TunePlaySessions(context);
        }

        /// <summary>
        /// Loaded once, when the TuneMe is built.
        /// </summary>
        public TunePrefs Prefs { get; } = TunePrefs.Load();

        private TuneUser _currentUser;

        /// <summary>The signed-in account, as the server last returned it (a copy, as over the wire).</summary>
        public TuneUser CurrentUser
        {
            get => _currentUser;
            // Stores what Copy returns rather than the object passed in; null clears it.
            set => _currentUser = value?.Copy();
        }

        public SynthDefCache SynthDefCache { get; } = new();

        public TuneCache Cache { get; }

        public TunePlaySessions PlaySessions { get; }

        /// <summary>Sends the player's log file to the server (for a support request); nothing when there is none.</summary>
        public async UniTask SubmitLogFiles()
        {
            var path = Application.consoleLogPath;
            // Sends nothing without a log path, an existing file and a signed-in account.
            if (string.IsNullOrEmpty(path) || !File.Exists(path) || CurrentUser == null)
                return;
            using var log = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));  // the engine still writes it
            // The whole log is read into one string and sent with its file name and the client id.
            await _context.BeginRequest<AuthMutation>().SubmitLogFile(Path.GetFileName(path), Prefs.ClientId, await log.ReadToEndAsync()).Execute();
        }
    }
}
